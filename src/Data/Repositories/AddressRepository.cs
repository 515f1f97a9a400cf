/*
 * Reads address lookups from MySQL. Each public method hands a SELECT and a row mapper to
 * ReadAsync, which opens a fresh connection per call, adds a name filter when q is given and maps
 * every row into a list. The connection string is picked once, in the constructor.
 */
using MBFHI.Data.Interfaces;
using MySqlConnector;
using System;
using System.Collections.Generic;
using MBFHI.Models;
using MBFHI.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using System.Threading.Tasks;

namespace MBFHI.Data.Repositories
{
    /// <summary>
    /// Reads the address lists. A non-empty q keeps the rows whose name contains it.
    /// </summary>
    public class AddressRepository : IAddressRepository
    {
        private readonly string _connectionString;

        public AddressRepository(IOptions<ConnectionStrings> connectionString, IWebHostEnvironment environment)
        {
            // The choice is fixed for the life of the instance; Program registers this repository
            // as scoped, so it is made once per request.
            _connectionString = connectionString.Value.GetConnectionString(environment.IsDevelopment());
        }

        public async Task<List<Province>> GetProvincesAsync(string q)
        {
            return await ReadAsync("SELECT id, name FROM mbfhi.province", q, reader => new Province
            {
                Id = Helpers.ToInt(reader["id"]),
                Name = reader["name"].ToString()
            });
        }

        public async Task<List<Muncity>> GetMuncityAsync(string q)
        {
            return await ReadAsync("SELECT id, name, province_id FROM mbfhi.muncity", q, reader => new Muncity
            {
                Id = Helpers.ToInt(reader["id"]),
                Name = reader["name"].ToString(),
                ProvinceId = Helpers.ToInt(reader["province_id"])
            });
        }

        public async Task<List<Barangay>> GetBarangaysAsync(string q)
        {
            return await ReadAsync("SELECT id, name, muncity_id FROM mbfhi.barangay", q, reader => new Barangay
            {
                Id = Helpers.ToInt(reader["id"]),
                Name = reader["name"].ToString(),
                MuncityId = Helpers.ToInt(reader["muncity_id"])
            });
        }

        /// <summary>
        /// A null or empty q returns every row of the table, in whatever order the database yields,
        /// since no ORDER BY is added.
        /// </summary>
        private async Task<List<T>> ReadAsync<T>(string query, string q, Func<MySqlDataReader, T> read)
        {
            // Appended bare because none of the base queries has a WHERE clause. This is a
            // substring match, so q = "San" keeps any name containing "San"; the value goes in as
            // a parameter, not as query text.
            if (!string.IsNullOrEmpty(q))
                query += " WHERE name LIKE CONCAT('%', @q, '%')";

            var rows = new List<T>();

            using (MySqlConnection connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();

                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    // The same test as above, so the parameter is added exactly when the query
                    // refers to @q.
                    if (!string.IsNullOrEmpty(q))
                        command.Parameters.AddWithValue("@q", q);

                    MySqlDataReader reader = await command.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        rows.Add(read(reader));
                    }
                    await reader.CloseAsync();
                }
                await connection.CloseAsync();
            }

            return rows;
        }
    }
}
