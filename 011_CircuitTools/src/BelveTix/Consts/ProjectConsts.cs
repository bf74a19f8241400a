namespace BelveTix.Consts
{
	/// <summary>
	/// Captions and messages the project commands show.
	/// </summary>
	public static class ProjectConsts
	{
		public const string MsgBoxCaptionWarning = "Warning";
		public const string MessageRemoveAllSegments = "Remove all segments from the drawing?";
	}
}
