/*
 * Declares how project documents are built from save requests, written to and read from JSON
 * files, and upgraded one format version at a time.
 */
using System.Text.Json.Nodes;

namespace TordaVel.Persistence.Projects;

public interface IProjectJsonPersistenceService
{
    ProjectPersistenceDocument CreateDocument(ProjectSaveRequest request);
    Task SaveAsync(ProjectSaveRequest request, string path, CancellationToken cancellationToken = default);
    Task SaveDocumentAsync(ProjectPersistenceDocument document, string path, CancellationToken cancellationToken = default);
    Task<ProjectPersistenceDocument> LoadAsync(string path, CancellationToken cancellationToken = default);
}

public interface IProjectJsonMigration
{
    int FromVersion { get; }
    int ToVersion { get; }
    /// <summary>
    /// Takes a document at FromVersion and returns it in the shape of ToVersion.
    /// </summary>
    JsonObject Migrate(JsonObject document);
}
