
namespace BelveTix.BulkImport.DtoExcelImport.Interfaces
{
    /// <summary>
    /// Base interface for all Excel Row DTOs providing identification and validation support.
    /// </summary>
    public interface IExcelRowDto
    {
        /// <summary>
        /// Excel row number (1-based)
        /// </summary>
        int RowNumber { get; set; }
        
        /// <summary>
        /// Checks if all required cells are present.
        /// Used to determine if row should be validated or skipped.
        /// </summary>
        bool HasRequiredCells();
    }
}
