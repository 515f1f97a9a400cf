/*
 * Lists of Province, Muncity and Barangay rows, each narrowed by a search string q.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MBFHI.Models;

namespace MBFHI.Data.Interfaces
{
    public interface IAddressRepository
    {
        Task<List<Province>> GetProvincesAsync(string q);
        Task<List<Muncity>> GetMuncityAsync(string q);
        Task<List<Barangay>> GetBarangaysAsync(string q);
    }
}
