/*
 * Plain lookup row pairing an integer id with a name and description.
 */
namespace jalnenex.workingdb
{
	public class PnlPointTypeEnum
	{
		public int Id { get; set; }

		public string Name { get; set; }

		public string Description { get; set; }
	}
}
