// Stands in for nopCommerce's Nop.Data.IRepository<T> and EntityRepository<T>: LINQ over an in-memory list, persisted as JSON in the host's data folder.
using System.Linq.Expressions;
using System.Text.Json;
using Nop.Core;
using Nop.Core.Infrastructure;

namespace Nop.Data;

/// <summary>
/// Represents an entity repository
/// </summary>
public interface IRepository<TEntity> where TEntity : BaseEntity
{
    /// <summary>
    /// Gets a table
    /// </summary>
    IQueryable<TEntity> Table { get; }

    Task<TEntity> GetByIdAsync(int? id);

    /// <summary>
    /// Get entity entries by identifiers (in the order of the identifiers)
    /// </summary>
    Task<IList<TEntity>> GetByIdsAsync(IList<int> ids);

    Task InsertAsync(TEntity entity);

    Task UpdateAsync(TEntity entity);

    Task DeleteAsync(TEntity entity);

    /// <summary>
    /// Delete entity entries by the passed predicate
    /// </summary>
    /// <returns>The number of deleted records</returns>
    Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
}

/// <summary>
/// Repository over an in-memory list that is saved to "~/App_Data/{Entity}.json" on every change
/// </summary>
public class JsonRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
{
    private readonly object _lock = new();
    private readonly string _path;
    private readonly List<TEntity> _items;
    private int _nextId;
    private TEntity[] _snapshot;

    public JsonRepository(INopFileProvider fileProvider)
    {
        _path = fileProvider.MapPath($"~/App_Data/{typeof(TEntity).Name}.json");
        var stored = File.Exists(_path) ? JsonSerializer.Deserialize<StoredTable>(File.ReadAllText(_path)) : null;
        _items = stored?.Items ?? new List<TEntity>();
        _nextId = Math.Max(stored?.NextId ?? 1, _items.Count == 0 ? 1 : _items.Max(e => e.Id) + 1);
        _snapshot = _items.ToArray();
    }

    public IQueryable<TEntity> Table => Volatile.Read(ref _snapshot).AsQueryable();

    public Task<TEntity> GetByIdAsync(int? id)
    {
        return Task.FromResult(id is null ? null : Volatile.Read(ref _snapshot).FirstOrDefault(e => e.Id == id));
    }

    public Task<IList<TEntity>> GetByIdsAsync(IList<int> ids)
    {
        var byId = Volatile.Read(ref _snapshot).ToDictionary(e => e.Id);

        return Task.FromResult<IList<TEntity>>(ids.Where(byId.ContainsKey).Select(id => byId[id]).ToList());
    }

    /// <summary>
    /// Unlike nopCommerce's EntityRepository, this stub publishes no EntityInsertedEvent. The id
    /// comes from a counter that is saved with the table.
    /// </summary>
    public Task InsertAsync(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        lock (_lock)
        {
            entity.Id = _nextId++;
            _items.Add(entity);
            Save();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// No EntityUpdatedEvent is published here, unlike nopCommerce.
    /// </summary>
    public Task UpdateAsync(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        lock (_lock)
        {
            var index = _items.FindIndex(e => e.Id == entity.Id);
            if (index < 0)
                throw new InvalidOperationException($"{typeof(TEntity).Name} #{entity.Id} does not exist");

            _items[index] = entity;
            Save();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The row is always removed and no EntityDeletedEvent is published. nopCommerce marks
    /// ISoftDeletedEntity rows as deleted instead.
    /// </summary>
    public Task DeleteAsync(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        lock (_lock)
        {
            if (_items.RemoveAll(e => e.Id == entity.Id) > 0)
                Save();
        }

        return Task.CompletedTask;
    }

    public Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
    {
        var match = predicate.Compile();
        lock (_lock)
        {
            var count = _items.RemoveAll(e => match(e));
            if (count > 0)
                Save();

            return Task.FromResult(count);
        }
    }

    private void Save()
    {
        Volatile.Write(ref _snapshot, _items.ToArray());
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporaryPath = _path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new StoredTable { NextId = _nextId, Items = _items }));
        File.Move(temporaryPath, _path, true);
    }

    private sealed class StoredTable
    {
        public int NextId { get; set; }
        public List<TEntity> Items { get; set; }
    }
}
