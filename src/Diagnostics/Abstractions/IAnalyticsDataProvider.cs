/*
 * Contract for one source of named diagnostic values, returned asynchronously under a category
 * name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Diagnostics.Abstractions
{
    public interface IAnalyticsDataProvider
    {
        string Category { get; }

        Task<Dictionary<string,object>> GetData();
    }
}
