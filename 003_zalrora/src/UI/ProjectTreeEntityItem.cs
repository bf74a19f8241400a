/*
 * Holds one entity row under a drawing in the project tree as a bindable node, carrying a label,
 * two circuit flags, the drawing id, the entity handle and image bytes. The setters of those
 * properties raise PropertyChanged only on a real change. DeviceId, Validation and ProjectCache
 * are plain auto-properties that raise nothing when set.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace zalrora.UI
{
	public class ProjectTreeEntityItem : INotifyPropertyChanged
	{
		private string entityLabel;
		private bool hasUnconnectedCircuits;
		private bool hasNoAssignedCircuits;
		private Guid drawingId;
		private string entityHandle;
		/// <summary>
		/// Shared by ImageBytes and BlockImage, so both properties always read the same array.
		/// </summary>
		private byte[] imageBytes;

		public ProjectTreeEntityItem()
		{
		}

		public string EntityLabel
		{
			get => entityLabel;
			set
			{
				if (value != entityLabel)
				{
					entityLabel = value;
					OnPropertyChanged("EntityLabel");
				}
			}
		}

		public bool HasUnconnectedCircuits
		{
			get => hasUnconnectedCircuits;
			set
			{
				if (value != hasUnconnectedCircuits)
				{
					hasUnconnectedCircuits = value;
					OnPropertyChanged("HasUnconnectedCircuits");
				}
			}
		}

		public bool HasNoAssignedCircuits
		{
			get => hasNoAssignedCircuits;
			set
			{
				if (value != hasNoAssignedCircuits)
				{
					hasNoAssignedCircuits = value;
					OnPropertyChanged("HasNoAssignedCircuits");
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

		public string EntityHandle
		{
			get => entityHandle;
			set
			{
				if (value != entityHandle)
				{
					entityHandle = value;
					OnPropertyChanged("EntityHandle");
				}
			}
		}

		public byte[] ImageBytes
		{
			get => imageBytes;
			set
			{
				// Arrays are compared by reference, so a new array with equal bytes still raises
				// the event, while changing bytes inside the current array raises none.
				if (value != imageBytes)
				{
					imageBytes = value;
					OnPropertyChanged("ImageBytes");
				}
			}
		}

		/// <summary>The device the entity stands for.</summary>
		public Guid DeviceId { get; set; }

		/// <summary>The block's preview image, null when the entity has no device row.</summary>
		public byte[] BlockImage
		{
			// BlockImage goes through ImageBytes rather than the field, so it gets the same change
			// check; listeners are notified under the name ImageBytes, never BlockImage.
			get => ImageBytes;
			set => ImageBytes = value;
		}

		/// <summary>The cached validation of this device, or null when there is none.</summary>
		public AlriMex.EntityCache.LabelGenerators.DeviceValidationData Validation { get; set; }

		/// <summary>The project cache the item was read with, or null.</summary>
		public AlriMex.EntityCache.Core.ProjectCache ProjectCache { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
