/*
 * Stores one file's raw bytes with its name, extension and subdirectory. The required TemplateId
 * ties each file to exactly one template.
 */
namespace jalnenex.workingdb
{
    using System;
    
    public class TemplateFile
    {
        public TemplateFile()
        {
        }
    
        public System.Guid TemplateFileId { get; set; }
        public System.Guid TemplateId { get; set; }
        public string FileName { get; set; }
        public byte[] FileBytes { get; set; }
        public string FileExtension { get; set; }
        public string SubDirectoryName { get; set; }

        public virtual Template Template { get; set; }
    }
}
