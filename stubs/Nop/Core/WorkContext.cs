// Stands in for nopCommerce's Nop.Core.IWorkContext and its WebWorkContext.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Vendors;
using Nop.Data;

namespace Nop.Core;

/// <summary>
/// Represents work context
/// </summary>
public interface IWorkContext
{
    /// <summary>
    /// Gets the current customer
    /// </summary>
    Task<Customer> GetCurrentCustomerAsync();

    /// <summary>
    /// Gets the current vendor (logged-in manager), null when the customer is no vendor
    /// </summary>
    Task<Vendor> GetCurrentVendorAsync();
}

/// <summary>
/// Work context: the host has no log-in, so the current customer is its first active customer (the admin it seeds)
/// </summary>
public class WorkContext(IRepository<Customer> customerRepository, IRepository<Vendor> vendorRepository) : IWorkContext
{
    private readonly IRepository<Customer> _customerRepository = customerRepository;
    private readonly IRepository<Vendor> _vendorRepository = vendorRepository;

    public Task<Customer> GetCurrentCustomerAsync()
    {
        return Task.FromResult(_customerRepository.Table.Where(c => c.Active).OrderBy(c => c.Id).FirstOrDefault());
    }

    public async Task<Vendor> GetCurrentVendorAsync()
    {
        var customer = await GetCurrentCustomerAsync();
        if (customer is null || customer.VendorId == 0)
            return null;

        return await _vendorRepository.GetByIdAsync(customer.VendorId);
    }
}
