/*
 * Holds the string names this program uses for its registered application and its main and
 * settings dictionaries. It also holds the keys for title block, drawing scale, riser device and
 * backup entries, plus the key prefixes for block definitions, device details, templates and
 * project images.
 */
namespace BelveTix.AutocadDrawing.Helpers
{
    public class XRecordEnums
    {
        internal const string registeredAppName = "jalnenexApplication";
        internal const string mainDictName = "jalnenex_main";
        internal const string appDictName = "jalnenex_settings";

        // 템플릿 / 도면 크기 정보 키
        internal const string TITLE_BLOCK_INFO_KEY = "TitleBlockInfo";
        internal const string DRAWING_SCALE_INFO_KEY = "DrawingScaleInfo";

        // 분전반 결선 저장 데이터 키
        internal const string RISER_DEVICE_DATA_KEY = "RiserDeviceData";

        //  도면 백업 키
        public const string DRAWING_BACKUP_KEY = "FireCADDrawingBackup";
        public const string DRAWING_BACKUP_TIMESTAMP_KEY = "FireCADBackupTimestamp";
        public const string DRAWING_BACKUP_PROJECT_PATH_KEY = "FireCADBackupProjectPath";
        public const string DRAWING_BACKUP_FILENAME_KEY = "FireCADBackupFileName";
        public const string DRAWING_BACKUP_VERSION_KEY = "FireCADBackupVersion";

        public const string BLOCK_DEF_KEY_PREFIX = "FireCADBlockDef_";
        public const string DEVICE_DETAIL_KEY_PREFIX = "FireCADDetail_";
        public const string TEMPLATE_FILE_KEY_PREFIX = "FireCADTemplate_";
        public const string PROJECT_IMAGE_KEY_PREFIX = "FireCADProjectImg_";
    }
}
