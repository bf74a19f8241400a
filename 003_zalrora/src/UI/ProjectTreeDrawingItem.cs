/*
 * Holds one drawing row of the project tree as a bindable node. The parameterless constructor
 * starts it with an empty entity list, and the record constructor also copies the id, name, path
 * and missing flag from a drawing record. Each setter raises PropertyChanged only when the value
 * differs, so a set that changes nothing stays silent.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace zalrora.UI
{
	public class ProjectTreeDrawingItem : INotifyPropertyChanged
	{
		private string drawingName;
		private string drawingFullPath;
		private bool isMissing;
		private Guid drawingId;
		private List<ProjectTreeEntityItem> drawingEntityItems;

		public ProjectTreeDrawingItem()
		{
			DrawingEntityItems = new List<ProjectTreeEntityItem>();
		}

		/// <summary>A node for the drawing row: its id, name, full path and missing flag.</summary>
		public ProjectTreeDrawingItem(jalnenex.workingdb.Drawing drawing) : this()
		{
			drawingId = drawing.DrawingId;
			drawingName = drawing.DrawingName;
			drawingFullPath = drawing.Path;
			// A null IsMissing on the record counts as not missing.
			isMissing = drawing.IsMissing ?? false;
		}

		public List<ProjectTreeEntityItem> DrawingEntityItems
		{
			get => drawingEntityItems;
			set
			{
				// The list is compared by reference: adding items to the current list raises no
				// event, and only assigning another list does.
				if (value != drawingEntityItems)
				{
					drawingEntityItems = value;
					OnPropertyChanged("DrawingEntityItems");
				}
			}
		}

		public string DrawingName
		{
			get => drawingName;
			set
			{
				if (value != drawingName)
				{
					drawingName = value;
					OnPropertyChanged("DrawingName");
				}
			}
		}

		public Guid DrawingId
		{
			get => drawingId;
			set
			{
				if (value != drawingId)
				{
					drawingId = value;
					OnPropertyChanged("DrawingId");
				}
			}
		}

		public string DrawingFullPath
		{
			get => drawingFullPath;
			set
			{
				if (value != drawingFullPath)
				{
					drawingFullPath = value;
					OnPropertyChanged("DrawingFullPath");
				}
			}
		}

		public bool IsMissing
		{
			get => isMissing;
			set
			{
				if (value != isMissing)
				{
					isMissing = value;
					OnPropertyChanged("IsMissing");
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			// The ?. skips the call when no handler is attached.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
