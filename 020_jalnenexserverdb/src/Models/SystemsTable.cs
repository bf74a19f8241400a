/*
 * Named system keyed by a long id, shared across many projects.
 */
namespace jalnenex.serverdb.Models;

public class SystemsTable
{
	public long SystemId { get; set; }

	public string SystemName { get; set; } = null!;

	public virtual ICollection<ProjectInfo> ProjectInfos { get; set; } = new List<ProjectInfo>();
}
