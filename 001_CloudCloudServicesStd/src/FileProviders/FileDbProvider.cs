/*
 * Stores records as indented JSON files, one file per key, in a subfolder per table under a root
 * folder, with Newtonsoft.Json used for both reading and writing. Every method builds its path
 * through GetFilePath, so a record lives at root/table/key.json, with characters that are invalid
 * in a file name replaced in the key. The generic async methods read and write typed objects, and
 * the entity methods work on string-to-string dictionaries. The counter and compare-and-set
 * methods each read a whole file, change one property and write the whole file back. Most methods
 * catch errors, log them through the optional logger and return null, false or an empty result
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Cloud.CloudServices.Std.FileProviders;

public class FileDbProvider : IDataBaseProvider
{
    /// <summary>
    /// Root folder; each table is a subfolder of it and is created on the first write to that
    /// table.
    /// </summary>
    private readonly string _databaseFolderPath;
    private readonly ILogger? _logger;

    /// <summary>
    /// A null path throws ArgumentNullException before anything is touched on disk; creating the
    /// root up front lets reads on a fresh folder find nothing rather than fail.
    /// </summary>
    public FileDbProvider(string databaseFolderPath, ILogger? logger = null)
    {
        _databaseFolderPath = databaseFolderPath ?? throw new ArgumentNullException(nameof(databaseFolderPath));
        _logger = logger;
        
        // Ensure the database folder exists
        if (!Directory.Exists(_databaseFolderPath))
        {
            Directory.CreateDirectory(_databaseFolderPath);
        }
    }

    /// <summary>
    /// Returns null both when no file exists for the key and when reading or deserializing fails,
    /// so a missing record and an unreadable one look the same; a missing table folder also counts
    /// as missing.
    /// </summary>
    public Task<T?> GetAsync<T>(string tableName, string key) where T : class
    {
        var filePath = GetFilePath(tableName, key);
        if (!File.Exists(filePath))
            return Task.FromResult<T?>(null);

        try
        {
            var json = File.ReadAllText(filePath);
            var item = JsonConvert.DeserializeObject<T>(json);
            return Task.FromResult(item);
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Failed to read item {key} from table {tableName}: {ex.Message}");
            return Task.FromResult<T?>(null);
        }
    }

    /// <summary>
    /// Creates the table folder on first write and overwrites any existing file for the key, so a
    /// put is either an insert or a full replace; it returns false instead of throwing when
    /// serialization or the write fails.
    /// </summary>
    public Task<bool> PutAsync<T>(string tableName, string key, T item) where T : class
    {
        try
        {
            // The folder must exist first because File.WriteAllText does not create missing
            // directories.
            var tablePath = Path.Combine(_databaseFolderPath, tableName);
            if (!Directory.Exists(tablePath))
            {
                Directory.CreateDirectory(tablePath);
            }

            var filePath = GetFilePath(tableName, key);
            var json = JsonConvert.SerializeObject(item, Formatting.Indented);
            File.WriteAllText(filePath, json);
            
            _logger?.LogDebug($"Item {key} saved to table {tableName}");
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Failed to save item {key} to table {tableName}: {ex.Message}");
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Returns true when the file is already absent too, so deleting twice succeeds both times;
    /// false means only that the delete itself threw.
    /// </summary>
    public Task<bool> DeleteAsync(string tableName, string key)
    {
        try
        {
            var filePath = GetFilePath(tableName, key);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                _logger?.LogDebug($"Item {key} deleted from table {tableName}");
            }
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Failed to delete item {key} from table {tableName}: {ex.Message}");
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Reads every .json file in the table folder into T. A file that fails to read or parse is
    /// logged and skipped, and a file whose JSON is null is skipped silently, so there may be fewer
    /// results than files; a missing table yields an empty list.
    /// </summary>
    public Task<IEnumerable<T>> ScanAsync<T>(string tableName) where T : class
    {
        var results = new List<T>();
        var tablePath = Path.Combine(_databaseFolderPath, tableName);
        
        if (!Directory.Exists(tablePath))
            return Task.FromResult<IEnumerable<T>>(results);

        var files = Directory.GetFiles(tablePath, "*.json");
        
        foreach (var file in files)
        {
            try
            {
                var json = File.ReadAllText(file);
                var item = JsonConvert.DeserializeObject<T>(json);
                if (item != null)
                    results.Add(item);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning($"Failed to read file {file}: {ex.Message}");
            }
        }

        return Task.FromResult<IEnumerable<T>>(results);
    }

    /// <summary>
    /// The id is a new GUID, which holds no invalid file-name characters, so the file is named
    /// exactly after it; on failure an empty string is returned instead of an id.
    /// </summary>
    public string CreateEntity(string tableName, IDictionary<string, string> properties)
    {
        try
        {
            var entityId = Guid.NewGuid().ToString();
            var tablePath = Path.Combine(_databaseFolderPath, tableName);
            if (!Directory.Exists(tablePath))
            {
                Directory.CreateDirectory(tablePath);
            }

            var filePath = GetFilePath(tableName, entityId);
            var json = JsonConvert.SerializeObject(properties, Formatting.Indented);
            File.WriteAllText(filePath, json);
            
            _logger?.LogDebug($"Entity {entityId} created in table {tableName}");
            return entityId;
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Failed to create entity in table {tableName}: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// Replaces the whole stored dictionary rather than merging, so properties left out of the
    /// argument are dropped; unlike PutAsync it will not create a missing entity and returns false
    /// instead.
    /// </summary>
    public bool UpdateEntity(string tableName, string entityId, IDictionary<string, string> properties)
    {
        try
        {
            var filePath = GetFilePath(tableName, entityId);
            if (!File.Exists(filePath))
                return false;

            var json = JsonConvert.SerializeObject(properties, Formatting.Indented);
            File.WriteAllText(filePath, json);
            
            _logger?.LogDebug($"Entity {entityId} updated in table {tableName}");
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Failed to update entity {entityId} in table {tableName}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Lower-case alias that forwards to UpdateEntity.
    /// </summary>
    public bool updateEntity(string tableName, string entityId, IDictionary<string, string> properties)
    {
        return UpdateEntity(tableName, entityId, properties);
    }

    /// <summary>
    /// Reads the whole entity, adds value to one property and writes every property back; returns
    /// false when the entity file does not exist.
    /// </summary>
    public bool AddValueAtomically(string tableName, string entityId, string propertyName, double value)
    {
        try
        {
            var filePath = GetFilePath(tableName, entityId);
            if (!File.Exists(filePath))
                return false;

            var json = File.ReadAllText(filePath);
            // A file whose JSON is null gives an empty dictionary, so the property is then created
            // starting from 0.
            var properties = JsonConvert.DeserializeObject<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
            
            // Newtonsoft yields a double, a long or a string, so the stored value is read back as
            // text; a missing property or text that is no number counts as 0.
            var currentValue = 0.0;
            if (properties.TryGetValue(propertyName, out var stored))
                double.TryParse(Convert.ToString(stored, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out currentValue);
            // Example: a stored 2.5, written either as a number or as the text "2.5", plus a value
            // of 1.5 stores 4; an absent property plus 3 stores 3. The sum is stored as a number,
            // not as text.
            properties[propertyName] = currentValue + value;

            var updatedJson = JsonConvert.SerializeObject(properties, Formatting.Indented);
            File.WriteAllText(filePath, updatedJson);
            
            _logger?.LogDebug($"Value added atomically to {propertyName} for entity {entityId} in table {tableName}");
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Failed to add value atomically for entity {entityId} in table {tableName}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns null for a missing entity and for a file that cannot be read or parsed as a flat
    /// string dictionary.
    /// </summary>
    public IDictionary<string, string>? GetEntity(string tableName, string entityId)
    {
        try
        {
            var filePath = GetFilePath(tableName, entityId);
            if (!File.Exists(filePath))
                return null;

            var json = File.ReadAllText(filePath);
            var entity = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            return entity;
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Failed to get entity {entityId} from table {tableName}: {ex.Message}");
            return null;
        }
    }

    public IDictionary<string, string>? getEntity(string tableName, string entityId)
    {
        return GetEntity(tableName, entityId);
    }

    /// <summary>
    /// Scans every entity in the table and keeps those whose "ProjectId" value exactly equals one
    /// of projectIds, case-sensitively. For example, ids {"p1"} keep ProjectId "p1" but not "P1".
    /// Entities without that key are skipped, and an empty projectIds returns nothing.
    /// </summary>
    public IEnumerable<IDictionary<string, string>> GetProjectEntities(string tableName, string[] projectIds)
    {
        var results = new List<IDictionary<string, string>>();
        
        try
        {
            var tablePath = Path.Combine(_databaseFolderPath, tableName);
            if (!Directory.Exists(tablePath))
                return results;

            var files = Directory.GetFiles(tablePath, "*.json");
            
            foreach (var file in files)
            {
                // The inner try lets one bad file be skipped, while the outer one catches a
                // failure to list the folder, which returns the still-empty list.
                try
                {
                    var json = File.ReadAllText(file);
                    var entity = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                    if (entity != null && entity.ContainsKey("ProjectId") && projectIds.Contains(entity["ProjectId"]))
                    {
                        results.Add(entity);
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning($"Failed to read file {file}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Failed to get project entities from table {tableName}: {ex.Message}");
        }

        return results;
    }

    /// <summary>
    /// Unlike DeleteAsync, returns false when there was no file to delete, so true means this call
    /// removed it.
    /// </summary>
    public bool DeleteEntity(string tableName, string entityId)
    {
        try
        {
            var filePath = GetFilePath(tableName, entityId);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                _logger?.LogDebug($"Entity {entityId} deleted from table {tableName}");
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Failed to delete entity {entityId} from table {tableName}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Compare-and-set on one property: newValue is written only when the property exists and its
    /// stored value equals expectedValue exactly. A missing file, a missing property or a mismatch
    /// returns false and leaves the file as it was. For example, stored "open", expected "open" and
    /// new "closed" writes "closed" and returns true, and an identical second call then returns
    /// false.
    /// </summary>
    public bool SetAtomicProperty(string tableName, string entityId, string propertyName, string expectedValue, string newValue)
    {
        try
        {
            var filePath = GetFilePath(tableName, entityId);
            if (!File.Exists(filePath))
                return false;

            var json = File.ReadAllText(filePath);
            var entity = JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
            
            // Check if current value matches expected value
            if (entity.ContainsKey(propertyName) && entity[propertyName] == expectedValue)
            {
                entity[propertyName] = newValue;
                // The whole entity is written back, so the other properties keep the values just
                // read.
                var updatedJson = JsonConvert.SerializeObject(entity, Formatting.Indented);
                File.WriteAllText(filePath, updatedJson);
                
                _logger?.LogDebug($"Property {propertyName} set atomically for entity {entityId} in table {tableName}");
                return true;
            }
            
            return false; // Value didn't match expected
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Failed to set atomic property for entity {entityId} in table {tableName}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Splits the key on every character that is invalid in a file name and rejoins the parts with
    /// "_". So "a/b" becomes "a_b.json", the same file as the key "a_b". The table name is combined
    /// without this step.
    /// </summary>
    private string GetFilePath(string tableName, string key)
    {
        // Sanitize the key to be a valid filename
        var safeKey = string.Join("_", key.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(_databaseFolderPath, tableName, $"{safeKey}.json");
    }

    // Explicit interface implementations
    void IDataBaseProvider.CreateEntity(string id, IDictionary<string, string> entity)
    {
        throw new NotSupportedException();
    }

    void IDataBaseProvider.UpdateEntity(string project, string id, IDictionary<string, string> entity)
    {
        throw new NotSupportedException();
    }

    double? IDataBaseProvider.AddValueAtomically(string project, string id, string property, double value)
    {
        throw new NotSupportedException();
    }

    void IDataBaseProvider.DeleteEntity(string project, string id)
    {
        throw new NotSupportedException();
    }

    AtomicResult IDataBaseProvider.SetAtomicProperty(string project, string id, string property, string value, string token)
    {
        throw new NotSupportedException();
    }

    void IDataBaseProvider.updateEntity(string project, string id, IDictionary<string, string> entity)
    {
        throw new NotSupportedException();
    }
}
