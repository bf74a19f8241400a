using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using BelveTix.AutocadDrawing.Helpers;
using SytaRa.Logging;

namespace CircuitTools
{
	/// <summary>
	/// The id a drawing carries in its own data (an xrecord of the plug-in's dictionary), which ties
	/// the drawing to its rows in the working database.
	/// </summary>
	internal static class EmptyState
	{
		internal const string DrawingIdKey = "JALNENEX_DRAWING_ID";

		/// <summary>The open drawing's id; a drawing without one is given a new id.</summary>
		internal static Guid GetDrawingId(this Document document)
		{
			using (document.LockDocument())
			using (Transaction tr = document.Database.TransactionManager.StartTransaction())
			{
				Guid id = Read(document.Database, tr);
				if (id == Guid.Empty)
				{
					id = Guid.NewGuid();
					XRecordHelper.AddXRecordRawBytes(document.Database, tr, id.ToByteArray(), DrawingIdKey);
				}
				tr.Commit();
				return id;
			}
		}

		/// <summary>The id stored in a drawing file, or an empty id when the file has none or cannot be read.</summary>
		internal static Guid GetDrawingId(string path)
		{
			try
			{
				using var db = new Database(false, true);
				db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
				using Transaction tr = db.TransactionManager.StartTransaction();
				return Read(db, tr);
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex);
				return Guid.Empty;
			}
		}

		/// <summary>
		/// Gives a drawing file a new id, moving the device ids of <paramref name="replacedIds"/> to it,
		/// and returns the id the file then holds (an empty id when the file could not be written).
		/// </summary>
		internal static Guid GetDrawingId(string path, Guid newId, IReadOnlyCollection<Guid> replacedIds)
		{
			try
			{
				using (var db = new Database(false, true))
				{
					db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
					if (replacedIds != null && replacedIds.Count > 0)
						XRecordDrawingIds.RewriteAll(db, replacedIds, newId);
					using (Transaction tr = db.TransactionManager.StartTransaction())
					{
						if (!XRecordHelper.AddXRecordRawBytes(db, tr, newId.ToByteArray(), DrawingIdKey))
							return Guid.Empty;
						tr.Commit();
					}
					db.SaveAs(path, DwgVersion.Current);
				}
				return GetDrawingId(path);
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex);
				return Guid.Empty;
			}
		}

		private static Guid Read(Database db, Transaction tr)
		{
			byte[] bytes = XRecordHelper.GetXRecordRawBytes(db, tr, DrawingIdKey);
			return bytes != null && bytes.Length == 16 ? new Guid(bytes) : Guid.Empty;
		}
	}
}
