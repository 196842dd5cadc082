/*
 * Holds a project's metadata as plain settable properties that satisfy IProjectMetadata: base URL,
 * name, project and directory names, and QuartzDbName, all null until set.
 */
#nullable disable
using Melvolin.Core.Domain.Interfaces;

namespace Melvolin.Core.Domain.Models;

public class ProjectMetaData : IProjectMetadata
{
    public string BaseUrl { get; set; }
    public string Name { get; set; }
    public bool PublishAppGuardData { get; set; }
    public string BusinessProject { get; set; }
    public string ComponentProject { get; set; }
    public string DomainProject { get; set; }
    public string RootDirectory { get; set; }
    public string BinDirectory { get; set; }
    public string QuartzDbName { get; set; }
}
