/*
 * Gives derived repositories thin pass-throughs to the SQLiteAsyncConnection passed to the
 * constructor. For lookups and deletes by key, T picks the mapped table; for inserts and updates,
 * sqlite-net maps the table from the item's runtime type, and T is not used.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace KopioRapido.Core.Data.Repositories;

/// <summary>
/// Base repository wrapping SQLiteAsyncConnection CRUD operations.
/// </summary>
public abstract class BaseRepository
{
    protected readonly SQLiteAsyncConnection _db;

    public SQLiteAsyncConnection Connection => _db;

    protected BaseRepository(SQLiteAsyncConnection db)
    {
        _db = db;
    }

    public Task<T> GetAsync<T>(object pk) where T : new() => _db.GetAsync<T>(pk);
    public Task<int> InsertAsync<T>(object item) where T : new() => _db.InsertAsync(item);
    public Task<int> InsertOrReplaceAsync<T>(object item) where T : new() => _db.InsertOrReplaceAsync(item);
    public Task<int> UpdateAsync<T>(object item) where T : new() => _db.UpdateAsync(item);
    public Task<int> DeleteAsync<T>(object pk) where T : new() => _db.DeleteAsync<T>(pk);
    public Task<int> DeleteAllAsync<T>() where T : new() => _db.DeleteAllAsync<T>();

    public async Task<List<T>> GetAllAsync<T>() where T : new()
    {
        // Uses the name from a [Table] attribute on T, else the class name: a class Foo marked
        // [Table("Bar")] queries Bar, and an unmarked Foo queries Foo.
        var tableName = typeof(T).GetCustomAttributes(typeof(TableAttribute), false)
            .Cast<TableAttribute>()
            .FirstOrDefault()?.Name ?? typeof(T).Name;
        return (await _db.QueryAsync<T>($"SELECT * FROM {tableName}")).ToList();
    }
    public Task<T> FindAsync<T>(object pk) where T : new() => _db.FindAsync<T>(pk);

    public async Task<List<T>> QueryAsync<T>(string query, params object[] args) where T : new()
        => (await _db.QueryAsync<T>(query, args)).ToList();

    public Task<int> ExecuteAsync(string query, params object[] args) => _db.ExecuteAsync(query, args);
}
