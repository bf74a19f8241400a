using AlriMex.Assistant.Contract;
using System.Windows;
using Telerik.Windows.Controls.ConverterMachine.Converters;
using MiddleAction = zalrora.Settings.Core.MiddleAction;
using MouseButtons = zalrora.Settings.Core.MouseButtons;
using DragModifier = zalrora.Settings.Core.DragModifier;
using MouseZoom = zalrora.Settings.Core.MouseZoom;
using zalrora.Settings.Core;
using zalrora.Settings.Core.Profiles;

namespace zalrora.Settings;

public partial class ApplicationSettings
{
}
