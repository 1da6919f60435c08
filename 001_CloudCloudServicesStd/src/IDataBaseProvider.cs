/*
 * Declares entity storage in which each entity is a flat string-to-string dictionary found by an
 * id and grouped under a project, with plain create, read, update, delete and query calls plus a
 * guarded single-property set and an atomic numeric add.
 */
namespace Cloud.CloudServices.Std;

/// <summary>
/// Entities stored as flat string dictionaries, grouped by project.
/// </summary>
public interface IDataBaseProvider
{
    IDictionary<string, string>? GetEntity(string id, string project = "");
    IEnumerable<IDictionary<string, string>> GetProjectEntities(string project, string[] propertiesToRetrieve);
    void CreateEntity(string id, IDictionary<string, string> entity);
    void UpdateEntity(string project, string id, IDictionary<string, string> entity);
    void updateEntity(string project, string id, IDictionary<string, string> entity);
    void DeleteEntity(string project, string id);
    AtomicResult SetAtomicProperty(string project, string id, string property, string value, string token);
    double? AddValueAtomically(string project, string id, string property, double value);
}
