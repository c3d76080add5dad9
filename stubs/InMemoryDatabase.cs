// Stand-in for the program's SQL Server database, which cannot be had here. It keeps one list per table in
// memory, each named after its row type and filled at start from the JSON seed file that the setting
// "Database:SeedFile" names (none: every table starts empty). Changes last while the server runs.
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.SQLServer;

public class InMemoryDatabase
{
    private readonly JObject _seed;
    private readonly Dictionary<Type, object> _tables = new();

    public InMemoryDatabase(IConfiguration? configuration = null)
    {
        var seedFile = configuration?["Database:SeedFile"];
        _seed = string.IsNullOrEmpty(seedFile)
            ? new JObject()
            : JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, seedFile)));
    }

    /// <summary>
    /// The table of rows of type T, filled from the seed's array of that name the first time it is asked for.
    /// Callers lock the list while they read or change it.
    /// </summary>
    public List<T> Table<T>()
    {
        lock (_tables)
        {
            if (!_tables.TryGetValue(typeof(T), out var table))
            {
                _tables[typeof(T)] = table = _seed[typeof(T).Name]?.ToObject<List<T>>() ?? new List<T>();
            }

            return (List<T>)table;
        }
    }
}
