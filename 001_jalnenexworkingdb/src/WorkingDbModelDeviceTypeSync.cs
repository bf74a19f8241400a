/*
 * Delegates device type current-value syncing to DeviceTypeCurrentSyncHelper, passing this context
 * and returning its ValidationResult.
 */
namespace jalnenex.workingdb;

using SytaRa;
using Microsoft.EntityFrameworkCore;

public partial class WorkingDbModel : DbContext {
	public ValidationResult SyncDeviceTypeCurrentValues() {
		return DeviceTypeCurrentSyncHelper.SyncCurrentValuesFromDeviceTable(this);
	}
}
