/*
 * Upload settings: bucket, S3 access URL and API host, each empty by default.
 */
namespace SytaRa.Options
{
	public class UploadOptions
	{
		public string Bucket { get; set; } = string.Empty;

		public string S3AccessUrl { get; set; } = string.Empty;

		public string ApiHost { get; set; } = string.Empty;
	}
}
