#pragma warning disable CA1416, CA1418

using System.Windows;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using CircuitTools.Logging;
using zalrora.Helpers;
using zalrora.Settings;
using zalrora.UI;

using SytaRa.Logging;

using BelveTix.AutocadDrawing.Helpers;


namespace CircuitTools.Initialization
{
    /// <summary>Defines AutoCAD commands</summary>
    public partial class Commands
    {
        #region Custom

        /// <summary>
        /// Places labels on the selected devices, rotated by an angle the user enters. UsePickSet
        /// lets the command start with objects the user selected beforehand.
        /// </summary>
        [CommandMethod("atlevel_attributes", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw), LogCommand]
        public void atlevel_attributes()
        {
            // Each step below is a silent guard, so a missing licence or project ends the command
            // without touching the drawing.
            if (!EnsureLicensed())
                return;

            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath is null)
                return;

            Autodesk.AutoCAD.ApplicationServices.Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
                return;

            var database = document.Database;

            string? leaderText;
            // Labels belong to the layout the cache currently points at, so a current id that is
            // not a known drawing id stops the command with a message.
            if (!LayoutCache.GetDrawingIds().Any(x => x == LayoutCache.CurrentId))
            {
                document.Editor.WriteMessage(ln.STR_520);
                return;
            }

            // The empty list is replaced through the out parameter, so after SelectItems
            // allDevices holds whatever devices the selection produced.
            var allDevices = new List<LayoutCache.BlockInfo>();
            var promptSelectionResult = ProjectScopes.SelectItems(out allDevices, null, true, true, false);

            // An empty selection ends here, before any transaction is opened.
            if (!allDevices.Any())
            {
                document.Editor.WriteMessage(ln.STR_525);
                return;
            }

            // A non-empty device list with a status other than OK skips labelling, but the devices
            // are still reselected at the end of the method.
            if (promptSelectionResult.Status == PromptStatus.OK)
            {
                using var transaction = database.TransactionManager.StartTransaction();
                try
                {
                    if (!allDevices.Any())
                    {
                        document.Editor.WriteMessage(ln.STR_525);
                    }
                    else
                    {
                        // The prompt text is rebuilt from STR_581 plus the display string of the
                        // four keywords, so the choices appear inline in the command line.
                        var promptKeyWordOptions = new PromptKeywordOptions(ln.STR_585);
                        promptKeyWordOptions.Keywords.Add(ln.STR_586);
                        promptKeyWordOptions.Keywords.Add(ln.STR_587);
                        promptKeyWordOptions.Keywords.Add(ln.STR_588);
                        promptKeyWordOptions.Keywords.Add(ln.STR_589);
                        var keywords = promptKeyWordOptions.Keywords.GetDisplayString(true);
                        promptKeyWordOptions.Message = ln.STR_581 + keywords;
                        // AllowNone lets the user press Enter; the status is then not OK and not
                        // Cancel, so leaderText keeps its QUANTITY default.
                        promptKeyWordOptions.AllowNone = true;

                        // QUANTITY is used whenever the project setting below is off, the user
                        // presses Enter, or the answer matches none of the cases.
                        leaderText = "QUANTITY";
                        var cancelled = false;
                        // The value prompt only appears when the project allows more than one kind
                        // of device attribute; otherwise every label shows the quantity.
                        if (SettingsHelper.CurrentProjectSettings.CreateMultipleDeviceAttributes)
                        {
                            var promptInt = document.Editor.GetKeywords(promptKeyWordOptions);

                            switch (promptInt.Status)
                            {
                                case PromptStatus.Cancel:
                                    document.Editor.WriteMessage(ln.STR_524);
                                    cancelled = true;
                                    break;
                                case PromptStatus.OK:
                                    // StringResult is compared with the same ln constants that
                                    // were added as keywords, so each keyword maps to one fixed
                                    // leader text, for example STR_588 gives ADDRESS.
                                    switch (promptInt.StringResult)
                                    {
                                        case ln.STR_586: leaderText = "QUANTITY"; break;
                                        case ln.STR_587: leaderText = "CIRCUIT"; break;
                                        case ln.STR_588: leaderText = "ADDRESS"; break;
                                        case ln.STR_589: leaderText = "MODEL"; break;
                                    }
                                    break;
                            }
                        }

                        // A cancel at the value prompt skips the angle prompt, yet the empty
                        // transaction is still committed below.
                        if (!cancelled)
                        {
                            // Enter accepts the default of 0; GetAngle returns its value in
                            // radians, and that value is passed on unchanged as the label
                            // rotation.
                            var promptAngleOptions = new PromptAngleOptions(ln.STR_591)
                            {
                                DefaultValue = 0
                            };

                            var promptDoubleResult = document.Editor.GetAngle(promptAngleOptions);

                            switch (promptDoubleResult.Status)
                            {
                                case PromptStatus.Cancel:
                                    document.Editor.WriteMessage(ln.STR_524);
                                    break;
                                case PromptStatus.OK:
                                    // One call handles every selected id, with the chosen leader
                                    // text deciding what the new labels show.
                                    allDevices.Select(d => d.Id).CreateMultipleDeviceAttribute(promptDoubleResult.Value, leaderText);
                                    break;
                            }
                        }
                    }

                    // The transaction is committed on every path that throws nothing, including
                    // cancels where nothing was changed.
                    transaction.Commit();
                }
                catch
                {
                    // Any exception is caught without a message or log entry; the rollback undoes
                    // whatever the label creation wrote.
                    transaction.Abort();
                }
            }

            // The devices are put back as the pick set so they stay selected for a following
            // command; the null-conditional chain tolerates a document that is no longer active.
            if (allDevices.Any())
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument?.Editor?.SetImpliedSelection(allDevices.Select(d => d.Id).ToArray());
        }

        /// <summary>
        /// Removes the label settings and device XData for the current drawing after a
        /// confirmation. Session context means the document is not locked automatically, which is
        /// why the code locks it before writing.
        /// </summary>
        [CommandMethod("atutils_clear_all_xrecords", CommandFlags.Session | CommandFlags.Redraw), LogCommand]
        public void atutils_clear_all_xrecords()
        {
            if (!EnsureLicensed())
                return;

            // Ensure project is open
            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath is null)
                return;

            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
                return;

            var editor = document.Editor;
            var database = document.Database;

            // The current id is read once and reused for the drawing check; the XData removal
            // below reads LayoutCache.CurrentId again.
            var serviceId = LayoutCache.CurrentId;
            if (!LayoutCache.GetDrawingIds().Any(x => x == serviceId))
            {
                editor.WriteMessage(ln.STR_520);
                return;
            }

            // Only an OK result whose keyword equals STR_469 continues; any other answer,
            // including a cancel, prints STR_416 and stops before anything is looked up.
            var promptKeywordOptions = new PromptKeywordOptions(ln.STR_422, ln.STR_421)
            {
                AllowNone = true
            };
            promptKeywordOptions.Keywords.Default = ln.STR_469;

            var promptResult = editor.GetKeywords(promptKeywordOptions);
            if (promptResult.Status != PromptStatus.OK || promptResult.StringResult != ln.STR_469)
            {
                editor.WriteMessage(ln.STR_416);
                return;
            }

            // Label ids and leader-line ids are gathered in two separate lookups before the lock
            // is taken; their Values are the ObjectIds cleaned below.
            var labelsToClean = ProjectScopes.GetAttributeIds(new Guid(), false);
            var linesToClean = ProjectScopes.GetAttributeIds(new Guid());

            // Wait for drawing access
            using var acadDocLock = document.LockDocument();

            // Remove XRecords
            using var transaction = database.TransactionManager.StartTransaction();
            try
            {
                foreach (var id in labelsToClean.Values)
                {
                    // The two true arguments open erased objects and objects on locked layers as
                    // well, so no label is skipped because of its layer state.
                    var acadObject = transaction.GetObject(id, OpenMode.ForWrite, true, true);
                    // Each label loses both its device-attribute setting and its extended-label
                    // setting.
                    XRecordHelper.RemoveXRecordSetting(acadObject, database, transaction, XrecordSettingType.DEVICE_ATTRIBUTE);
                    XRecordHelper.RemoveXRecordSetting(acadObject, database, transaction, XrecordSettingType.EXTENDED_LABEL);
                    // Block references additionally lose the XData stored under the current layout
                    // id and the device-attribute setting on each attribute reference.
                    if (acadObject is Autodesk.AutoCAD.DatabaseServices.BlockReference device)
                    {
                        // A failed XData removal throws, which sends control to the catch and
                        // aborts the whole transaction, so no object keeps any of the removals
                        // made before the failure.
                        if (!XRecordHelper.RemoveXData(acadObject as Autodesk.AutoCAD.DatabaseServices.BlockReference, database, transaction, LayoutCache.CurrentId.ToString()))
                        {
                            throw new InvalidOperationException(ln.STR_349);
                        }
                        // Attribute references are opened for write the same way, including erased
                        // ones and those on locked layers.
                        foreach (ObjectId objectId in device.AttributeCollection)
                        {
                            XRecordHelper.RemoveXRecordSetting(transaction.GetObject(objectId, OpenMode.ForWrite, true, true), database, transaction, XrecordSettingType.DEVICE_ATTRIBUTE);
                        }
                    }
                }

                // Leader lines carry only the line-specific setting, so that is the only record
                // removed from them.
                foreach (var id in linesToClean.Values)
                {
                    var acadObject = transaction.GetObject(id, OpenMode.ForWrite, true, true);
                    XRecordHelper.RemoveXRecordSetting(acadObject, database, transaction, XrecordSettingType.DEVICE_ATTRIBUTE_LINE);
                }
                transaction.Commit();

                // The reported total is the number of ids looked up, not the number of records
                // actually found; 5 labels and 3 lines report 8.
                editor.WriteMessage(ln.STR_511 + (labelsToClean.Count + linesToClean.Count) + ln.STR_55);
            }
            catch (System.Exception ex)
            {
                // The rollback comes first, then the exception is logged and its message is shown
                // in the command line.
                transaction.Abort();
                ErrorLogger.LogException(ex);
                editor.WriteMessage(ln.STR_503 + ex.Message);
            }

        }

        /// <summary>
        /// Same flow as the angle command, except that the second prompt picks one of eight compass
        /// positions around each device instead of an angle.
        /// </summary>
        [CommandMethod("atlocate_attributes", CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw), LogCommand]
        public void atlocate_attributes()
        {
            if (!EnsureLicensed())
                return;

            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath is null)
                return;

            Autodesk.AutoCAD.ApplicationServices.Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
                return;

            var database = document.Database;

            string? leaderText;
            if (!LayoutCache.GetDrawingIds().Any(x => x == LayoutCache.CurrentId))
            {
                document.Editor.WriteMessage(ln.STR_520);
                return;
            }

            var allDevices = new List<LayoutCache.BlockInfo>();
            var promptSelectionResult = ProjectScopes.SelectItems(out allDevices, null, true, true, false);

            if (!allDevices.Any())
            {
                document.Editor.WriteMessage(ln.STR_525);
                return;
            }
            if (promptSelectionResult.Status == PromptStatus.OK)
            {
                using var transaction = database.TransactionManager.StartTransaction();
                try
                {
                    if (!allDevices.Any())
                    {
                        document.Editor.WriteMessage(ln.STR_525);
                    }
                    else
                    {
                        var promptKeyWordOptions = new PromptKeywordOptions(ln.STR_585);
                        promptKeyWordOptions.Keywords.Add(ln.STR_586);
                        promptKeyWordOptions.Keywords.Add(ln.STR_587);
                        promptKeyWordOptions.Keywords.Add(ln.STR_588);
                        promptKeyWordOptions.Keywords.Add(ln.STR_589);
                        var keywords = promptKeyWordOptions.Keywords.GetDisplayString(true);
                        promptKeyWordOptions.Message = ln.STR_581 + keywords;
                        promptKeyWordOptions.AllowNone = true;

                        leaderText = "QUANTITY";
                        var cancelled = false;
                        if (SettingsHelper.CurrentProjectSettings.CreateMultipleDeviceAttributes)
                        {
                            var promptInt = document.Editor.GetKeywords(promptKeyWordOptions);

                            switch (promptInt.Status)
                            {
                                case PromptStatus.Cancel:
                                    document.Editor.WriteMessage(ln.STR_524);
                                    cancelled = true;
                                    break;
                                case PromptStatus.OK:
                                    switch (promptInt.StringResult)
                                    {
                                        case ln.STR_586: leaderText = "QUANTITY"; break;
                                        case ln.STR_587: leaderText = "CIRCUIT"; break;
                                        case ln.STR_588: leaderText = "ADDRESS"; break;
                                        case ln.STR_589: leaderText = "MODEL"; break;
                                    }
                                    break;
                            }
                        }

                        if (!cancelled)
                        {
                            // The eight keywords map in order to North, East, South, West,
                            // NorthEast, NorthWest, SouthEast and SouthWest; for example STR_594
                            // places the labels East.
                            var promptKeywordOptions = new PromptKeywordOptions(ln.STR_593);
                            promptKeywordOptions.Keywords.Add(ln.STR_601);
                            promptKeywordOptions.Keywords.Add(ln.STR_594);
                            promptKeywordOptions.Keywords.Add(ln.STR_595);
                            promptKeywordOptions.Keywords.Add(ln.STR_596);
                            promptKeywordOptions.Keywords.Add(ln.STR_597);
                            promptKeywordOptions.Keywords.Add(ln.STR_598);
                            promptKeywordOptions.Keywords.Add(ln.STR_599);
                            promptKeywordOptions.Keywords.Add(ln.STR_600);
                            keywords = promptKeywordOptions.Keywords.GetDisplayString(true);
                            promptKeywordOptions.Message = ln.STR_592 + keywords;
                            promptKeywordOptions.AllowNone = true;

                            // Enter or an unmatched keyword creates no labels; the transaction is
                            // still committed and the devices are still reselected.
                            var promptResultLabel = document.Editor.GetKeywords(promptKeywordOptions);

                            switch (promptResultLabel.Status)
                            {
                                case PromptStatus.Cancel:
                                    document.Editor.WriteMessage(ln.STR_524);
                                    break;
                                case PromptStatus.OK:
                                    switch (promptResultLabel.StringResult)
                                    {
                                        case ln.STR_601:
                                            allDevices.Select(d => d.Id).CreateMultipleDeviceAttribute(DeviceDataService.AttributeLocation.North, leaderText);
                                            break;
                                        case ln.STR_594:
                                            allDevices.Select(d => d.Id).CreateMultipleDeviceAttribute(DeviceDataService.AttributeLocation.East, leaderText);
                                            break;
                                        case ln.STR_595:
                                            allDevices.Select(d => d.Id).CreateMultipleDeviceAttribute(DeviceDataService.AttributeLocation.South, leaderText);
                                            break;
                                        case ln.STR_596:
                                            allDevices.Select(d => d.Id).CreateMultipleDeviceAttribute(DeviceDataService.AttributeLocation.West, leaderText);
                                            break;
                                        case ln.STR_597:
                                            allDevices.Select(d => d.Id).CreateMultipleDeviceAttribute(DeviceDataService.AttributeLocation.NorthEast, leaderText);
                                            break;
                                        case ln.STR_598:
                                            allDevices.Select(d => d.Id).CreateMultipleDeviceAttribute(DeviceDataService.AttributeLocation.NorthWest, leaderText);
                                            break;
                                        case ln.STR_599:
                                            allDevices.Select(d => d.Id).CreateMultipleDeviceAttribute(DeviceDataService.AttributeLocation.SouthEast, leaderText);
                                            break;
                                        case ln.STR_600:
                                            allDevices.Select(d => d.Id).CreateMultipleDeviceAttribute(DeviceDataService.AttributeLocation.SouthWest, leaderText);
                                            break;
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }

                    // As in the angle command, a cancel at either prompt still reaches this commit
                    // with no changes made.
                    transaction.Commit();
                }
                catch
                {
                    // Any failure rolls back without a message or log entry.
                    transaction.Abort();
                }
            }

            if (allDevices.Any())
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument?.Editor?.SetImpliedSelection(allDevices.Select(d => d.Id).ToArray());
        }

        /// <summary>
        /// Only the licence is checked; no open project or drawing test is made before the style is
        /// applied.
        /// </summary>
        [CommandMethod("atset_default_textstyle"), LogCommand]
        public void atset_default_textstyle()
        {
            if (!EnsureLicensed())
                return;

            ReportPlaceholder.SetDefaultTextStyle();
        }

        /// <summary>
        /// Runs in session context; riser creation is delegated entirely to the dialog result and
        /// the cache helper.
        /// </summary>
        [CommandMethod("atriser", CommandFlags.Session), LogCommand]
        public void atriser()
        {
            if (!EnsureLicensed())
                return;

            if (CircuitTools.Project.ProjectHelper.LocalProjectFilePath is null)
                return;

            try
            {
                // Project settings are refreshed before the options window is built.
                RiserReportHelpers.RefreshProjectSettings();

                Telerik.Windows.Controls.RadWindow riserOptionsWindow = RadWindowHelper.CreateRiserOptionsWindow();

                // ShowDialog blocks until the window closes, so DialogResult and the selected
                // circuits are read only after the user has finished.
                riserOptionsWindow.ShowDialog();

                // The content cast uses as, so riserOptions can be null; it is only dereferenced
                // when the dialog returned true.
                RiserOptions riserOptions = riserOptionsWindow.Content as RiserOptions;
                if (riserOptionsWindow.DialogResult == true)
                {
                    // The riser is built from the circuits chosen in the dialog, with null passed
                    // as the first argument.
                    ProjectCacheLookups.CreateRiser(null, riserOptions.SelectedCircuits);
                }
            }
            catch (OperationCanceledException)
            {
                // An OperationCanceledException thrown by any step is shown as an informational
                // message rather than logged as an error.
                WindowHelper.ShowMessageBox(ln.STR_527, ln.STR_403, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                // Any other exception is logged with STR_406 and its full text, stack trace
                // included, is shown in a message box.
                ErrorLogger.LogException(ex, string.Empty, ln.STR_406);
                WindowHelper.ShowMessageBox(ex.ToString());
            }

        }
        #endregion
    }
}
