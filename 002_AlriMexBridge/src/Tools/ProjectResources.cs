using System.ComponentModel;
using AlriMex.Bridge.Project;
using ModelContextProtocol.Server;

namespace AlriMex.Bridge.Tools;

/// <summary>
/// Static reference resources for the project database: schema notes for writing firecad_project_query statements.
/// </summary>
[McpServerResourceType]
public static class ProjectResources
{
	/// <summary>
	/// Served as static markdown at a fixed URI; clients read it before composing
	/// firecad_project_query statements, so the Description text is what tells them when to fetch
	/// it.
	/// </summary>
	[McpServerResource(UriTemplate = "firecad://project/schema", Name = "FireCAD project schema notes", MimeType = "text/markdown"), Description("Project tables, the connection model and misleading columns, for writing firecad_project_query statements.")]
	public static string SchemaResource() => ProjectSession.ReadResource("ProjectSchemaNotes.md");
}
