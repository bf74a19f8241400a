using Telerik.Windows.Controls;
using Telerik.Windows;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using Telerik.Windows.Controls.GridView;

namespace App
{
  public sealed partial class MainWindow : Window, IComponentConnector, IStyleConnector
  {
    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "8.0.30.0")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    void IComponentConnector.Connect(int connectionId, object target)
    {
      switch (connectionId)
      {
        case 1:
          RootWindow = (MainWindow)target;
          RootWindow.Loaded += new RoutedEventHandler(this.OnThemesLoaded);
          break;
        case 2:
          BusyIndicator = (RadBusyIndicator)target;
          break;
        case 3:
          RibbonView = (RadRibbonView)target;
          break;
        case 4:
          BackstageItem1 = (RadRibbonBackstageItem)target;
          BackstageItem1.Click += new RoutedEventHandler(this.SaveClick);
          break;
        case 5:
          BackstageItem2 = (RadRibbonBackstageItem)target;
          BackstageItem2.Click += new RoutedEventHandler(this.ReloadClick);
          break;
        case 6:
          BackstageItem3 = (RadRibbonBackstageItem)target;
          BackstageItem3.Click += new RoutedEventHandler(this.CloseClick);
          break;
        case 7:
          BackstageItem4 = (RadRibbonBackstageItem)target;
          BackstageItem4.Click += new RoutedEventHandler(this.ExitApplication);
          break;
        case 8:
          RibbonTab = (RadRibbonTab)target;
          break;
        case 9:
          RibbonButton1 = (Telerik.Windows.Controls.RadRibbonButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)RibbonButton1).Click += new RoutedEventHandler(this.ConnectToServer);
          break;
        case 10:
          RibbonButton2 = (Telerik.Windows.Controls.RadRibbonButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)RibbonButton2).Click += new RoutedEventHandler(this.DisconnectServer);
          break;
        case 11:
          RibbonButton3 = (Telerik.Windows.Controls.RadRibbonButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)RibbonButton3).Click += new RoutedEventHandler(this.SaveFromButton);
          break;
        case 12:
          ComboBox = (RadComboBox)target;
          break;
        case 13:
          RibbonButton4 = (Telerik.Windows.Controls.RadRibbonButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)RibbonButton4).Click += new RoutedEventHandler(this.CompressBlocks);
          break;
        case 14:
          RibbonButton5 = (Telerik.Windows.Controls.RadRibbonButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)RibbonButton5).Click += new RoutedEventHandler(this.MergeServerDataClick);
          break;
        case 15:
          RibbonButton6 = (Telerik.Windows.Controls.RadRibbonButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)RibbonButton6).Click += new RoutedEventHandler(this.ValidateLocalServerClick);
          break;
        case 16:
          RibbonButton7 = (Telerik.Windows.Controls.RadRibbonButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)RibbonButton7).Click += new RoutedEventHandler(this.ExportDevicesClick);
          break;
        case 17:
          RibbonButton8 = (Telerik.Windows.Controls.RadRibbonButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)RibbonButton8).Click += new RoutedEventHandler(this.ExportAndOpenThirdReportClick);
          break;
        case 18:
          RibbonButton9 = (Telerik.Windows.Controls.RadRibbonButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)RibbonButton9).Click += new RoutedEventHandler(this.ExportAndOpenFourthReportClick);
          break;
        case 19:
          RibbonButton10 = (Telerik.Windows.Controls.RadRibbonButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)RibbonButton10).Click += new RoutedEventHandler(this.ExportAndOpenSecondReportClick);
          break;
        case 20:
          RibbonButton11 = (Telerik.Windows.Controls.RadRibbonButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)RibbonButton11).Click += new RoutedEventHandler(this.ExportAndOpenFirstReportClick);
          break;
        case 21:
          RibbonButton12 = (Telerik.Windows.Controls.RadRibbonButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)RibbonButton12).Click += new RoutedEventHandler(this.ImportDevicesClick);
          break;
        case 22:
          RibbonButton13 = (Telerik.Windows.Controls.RadRibbonButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)RibbonButton13).Click += new RoutedEventHandler(this.ImportAndSaveClick);
          break;
        case 23:
          RibbonButton14 = (Telerik.Windows.Controls.RadRibbonButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)RibbonButton14).Click += new RoutedEventHandler(this.EnableEditing);
          break;
        case 24:
          RibbonButton15 = (Telerik.Windows.Controls.RadRibbonButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)RibbonButton15).Click += new RoutedEventHandler(this.DisableEditing);
          break;
        case 25:
          Docking = (RadDocking)target;
          break;
        case 26:
          GridView1 = (RadGridView)target;
          ((GridViewDataControl)GridView1).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 27:
          Button1 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button1).Click += new RoutedEventHandler(this.AddTemplate);
          break;
        case 28:
          Button2 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button2).Click += new RoutedEventHandler(this.DuplicateTemplateClick);
          break;
        case 29:
          Button3 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button3).Click += new RoutedEventHandler(this.DeleteTemplates);
          break;
        case 30:
          GridView2 = (RadGridView)target;
          ((GridViewDataControl)GridView2).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 31:
          Button4 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button4).Click += new RoutedEventHandler(this.AddTemplateDevices);
          break;
        case 32:
          Button5 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button5).Click += new RoutedEventHandler(this.DeleteTemplateDevices);
          break;
        case 33:
          DeviceTablesGrid = (RadGridView)target;
          ((UIElement)DeviceTablesGrid).KeyUp += new KeyEventHandler(this.OnGridKeyDown);
          ((GridViewDataControl)DeviceTablesGrid).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          ((DataControl)DeviceTablesGrid).SelectionChanged += new EventHandler<SelectionChangeEventArgs>(this.SelectionChanged);
          break;
        case 34:
          ComboBoxColumn1 = (GridViewComboBoxColumn)target;
          break;
        case 35:
          ComboBoxColumn2 = (GridViewComboBoxColumn)target;
          break;
        case 36:
          ComboBoxColumn3 = (GridViewComboBoxColumn)target;
          break;
        case 37:
          DataColumn1 = (GridViewDataColumn)target;
          break;
        case 38:
          DataColumn2 = (GridViewDataColumn)target;
          break;
        case 39:
          DataColumn3 = (GridViewDataColumn)target;
          break;
        case 40:
          DataColumn4 = (GridViewDataColumn)target;
          break;
        case 41:
          DataColumn5 = (GridViewDataColumn)target;
          break;
        case 42:
          DataColumn6 = (GridViewDataColumn)target;
          break;
        case 43:
          DataColumn7 = (GridViewDataColumn)target;
          break;
        case 44:
          DataColumn8 = (GridViewDataColumn)target;
          break;
        case 45:
          DataColumn9 = (GridViewDataColumn)target;
          break;
        case 46:
          DataColumn10 = (GridViewDataColumn)target;
          break;
        case 47:
          DataColumn11 = (GridViewDataColumn)target;
          break;
        case 48:
          DataColumn12 = (GridViewDataColumn)target;
          break;
        case 49:
          DataColumn13 = (GridViewDataColumn)target;
          break;
        case 50:
          DataColumn14 = (GridViewDataColumn)target;
          break;
        case 51:
          DataColumn15 = (GridViewDataColumn)target;
          break;
        case 52:
          CheckBoxColumn = (GridViewCheckBoxColumn)target;
          break;
        case 53:
          DataColumn16 = (GridViewDataColumn)target;
          break;
        case 54:
          DataColumn17 = (GridViewDataColumn)target;
          break;
        case 55:
          DataColumn18 = (GridViewDataColumn)target;
          break;
        case 56:
          DataColumn19 = (GridViewDataColumn)target;
          break;
        case 57:
          DataColumn20 = (GridViewDataColumn)target;
          break;
        case 58:
          DataColumn21 = (GridViewDataColumn)target;
          break;
        case 59:
          DataColumn22 = (GridViewDataColumn)target;
          break;
        case 60:
          DataColumn23 = (GridViewDataColumn)target;
          break;
        case 61:
          DataColumn24 = (GridViewDataColumn)target;
          break;
        case 63:
          Button6 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button6).Click += new RoutedEventHandler(this.AddDevice);
          break;
        case 64:
          Button7 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button7).Click += new RoutedEventHandler(this.DuplicateDevices);
          break;
        case 65:
          Button8 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button8).Click += new RoutedEventHandler(this.DeleteDevices);
          break;
        case 66:
          CableGrid = (RadGridView)target;
          ((GridViewDataControl)CableGrid).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 67:
          DataColumn25 = (GridViewDataColumn)target;
          break;
        case 68:
          DataColumn26 = (GridViewDataColumn)target;
          break;
        case 69:
          DataColumn27 = (GridViewDataColumn)target;
          break;
        case 70:
          DataColumn28 = (GridViewDataColumn)target;
          break;
        case 71:
          DataColumn29 = (GridViewDataColumn)target;
          break;
        case 72:
          DataColumn30 = (GridViewDataColumn)target;
          break;
        case 73:
          DataColumn31 = (GridViewDataColumn)target;
          break;
        case 74:
          DataColumn32 = (GridViewDataColumn)target;
          break;
        case 75:
          DataColumn33 = (GridViewDataColumn)target;
          break;
        case 76:
          Button9 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button9).Click += new RoutedEventHandler(this.AddCable);
          break;
        case 77:
          Button10 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button10).Click += new RoutedEventHandler(this.CopyCables);
          break;
        case 78:
          Button11 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button11).Click += new RoutedEventHandler(this.DeleteSelectedCables);
          break;
        case 79:
          ConduitsGrid = (RadGridView)target;
          ((GridViewDataControl)ConduitsGrid).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 80:
          DataColumn34 = (GridViewDataColumn)target;
          break;
        case 81:
          DataColumn35 = (GridViewDataColumn)target;
          break;
        case 82:
          DataColumn36 = (GridViewDataColumn)target;
          break;
        case 83:
          DataColumn37 = (GridViewDataColumn)target;
          break;
        case 84:
          Button12 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button12).Click += new RoutedEventHandler(this.AddConduit);
          break;
        case 85:
          Button13 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button13).Click += new RoutedEventHandler(this.CopyConduits);
          break;
        case 86:
          Button14 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button14).Click += new RoutedEventHandler(this.DeleteConduits);
          break;
        case 87:
          BlockDefinitionGrid = (RadGridView)target;
          ((GridViewDataControl)BlockDefinitionGrid).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 88:
          DataColumn38 = (GridViewDataColumn)target;
          break;
        case 89:
          DataColumn39 = (GridViewDataColumn)target;
          break;
        case 90:
          Button15 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button15).Click += new RoutedEventHandler(this.DeleteSelectedBlockDefinitions);
          break;
        case 91:
          GridView7 = (RadGridView)target;
          ((GridViewDataControl)GridView7).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 92:
          Button16 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button16).Click += new RoutedEventHandler(this.AddManufacturer);
          break;
        case 93:
          Button17 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button17).Click += new RoutedEventHandler(this.DeleteSelectedManufacturers);
          break;
        case 94:
          GridView8 = (RadGridView)target;
          ((GridViewDataControl)GridView8).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 95:
          Button18 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button18).Click += new RoutedEventHandler(this.AddProductLine);
          break;
        case 96:
          Button19 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button19).Click += new RoutedEventHandler(this.DeleteSelectedProductLines);
          break;
        case 97:
          CategoryGrid = (RadGridView)target;
          ((GridViewDataControl)CategoryGrid).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 98:
          Button20 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button20).Click += new RoutedEventHandler(this.AddCategory);
          break;
        case 99:
          Button21 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button21).Click += new RoutedEventHandler(this.DeleteSelectedCategories);
          break;
        case 100:
          GridView10 = (RadGridView)target;
          ((GridViewDataControl)GridView10).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 101:
          DataColumn40 = (GridViewDataColumn)target;
          break;
        case 102:
          DataColumn41 = (GridViewDataColumn)target;
          break;
        case 103:
          DataColumn42 = (GridViewDataColumn)target;
          break;
        case 104:
          DataColumn43 = (GridViewDataColumn)target;
          break;
        case 105:
          DataColumn44 = (GridViewDataColumn)target;
          break;
        case 106:
          DataColumn45 = (GridViewDataColumn)target;
          break;
        case 107:
          DataColumn46 = (GridViewDataColumn)target;
          break;
        case 108:
          DataColumn47 = (GridViewDataColumn)target;
          break;
        case 109:
          DataColumn48 = (GridViewDataColumn)target;
          break;
        case 110:
          DataColumn49 = (GridViewDataColumn)target;
          break;
        case 111:
          DataColumn50 = (GridViewDataColumn)target;
          break;
        case 112:
          DataColumn51 = (GridViewDataColumn)target;
          break;
        case 113:
          DataColumn52 = (GridViewDataColumn)target;
          break;
        case 114:
          Button22 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button22).Click += new RoutedEventHandler(this.AddLimitType);
          break;
        case 115:
          Button23 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button23).Click += new RoutedEventHandler(this.DeleteSelectedLimitTypes);
          break;
        case 116:
          GridView11 = (RadGridView)target;
          ((GridViewDataControl)GridView11).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 117:
          DataColumn53 = (GridViewDataColumn)target;
          break;
        case 118:
          Button24 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button24).Click += new RoutedEventHandler(this.AddVoltageType);
          break;
        case 119:
          Button25 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button25).Click += new RoutedEventHandler(this.DeleteSelectedVoltageTypes);
          break;
        case 120:
          GridView12 = (RadGridView)target;
          ((GridViewDataControl)GridView12).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 121:
          Button26 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button26).Click += new RoutedEventHandler(this.AddTemplateGroup);
          break;
        case 122:
          Button27 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button27).Click += new RoutedEventHandler(this.SelectTemplateGroups);
          break;
        case 123:
          Button28 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button28).Click += new RoutedEventHandler(this.DeleteSelectedTemplateGroups);
          break;
        case 124:
          DeviceGrid = (RadGridView)target;
          ((GridViewDataControl)DeviceGrid).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 125:
          Button29 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button29).Click += new RoutedEventHandler(this.AddPartsToDeviceTemplate);
          break;
        case 126:
          Button30 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button30).Click += new RoutedEventHandler(this.RemoveSelectedDeviceTemplateDevices);
          break;
        case 127:
          DeviceTemplateGrid = (RadGridView)target;
          ((GridViewDataControl)DeviceTemplateGrid).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 128:
          DataColumn54 = (GridViewDataColumn)target;
          break;
        case 129:
          DataColumn55 = (GridViewDataColumn)target;
          break;
        case 130:
          DataColumn56 = (GridViewDataColumn)target;
          break;
        case 131:
          DataColumn57 = (GridViewDataColumn)target;
          break;
        case 132:
          DataColumn58 = (GridViewDataColumn)target;
          break;
        case 133:
          DataColumn59 = (GridViewDataColumn)target;
          break;
        case 134:
          DataColumn60 = (GridViewDataColumn)target;
          break;
        case 135:
          DataColumn61 = (GridViewDataColumn)target;
          break;
        case 136:
          DataColumn62 = (GridViewDataColumn)target;
          break;
        case 137:
          DataColumn63 = (GridViewDataColumn)target;
          break;
        case 138:
          DataColumn64 = (GridViewDataColumn)target;
          break;
        case 139:
          DataColumn65 = (GridViewDataColumn)target;
          break;
        case 140:
          DataColumn66 = (GridViewDataColumn)target;
          break;
        case 141:
          DataColumn67 = (GridViewDataColumn)target;
          break;
        case 142:
          DataColumn68 = (GridViewDataColumn)target;
          break;
        case 143:
          DataColumn69 = (GridViewDataColumn)target;
          break;
        case 144:
          Button31 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button31).Click += new RoutedEventHandler(this.AddDeviceTemplate);
          break;
        case 145:
          Button32 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button32).Click += new RoutedEventHandler(this.DuplicateSelectedDeviceTemplates);
          break;
        case 146:
          Button33 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button33).Click += new RoutedEventHandler(this.DeleteSelectedDeviceTemplates);
          break;
        case 147:
          CircuitGroupGrid = (RadGridView)target;
          ((GridViewDataControl)CircuitGroupGrid).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 148:
          DataColumn70 = (GridViewDataColumn)target;
          break;
        case 149:
          DataColumn71 = (GridViewDataColumn)target;
          break;
        case 150:
          Button34 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button34).Click += new RoutedEventHandler(this.AddCircuitGroup);
          break;
        case 151:
          Button35 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button35).Click += new RoutedEventHandler(this.DuplicateSelectedCircuitGroups);
          break;
        case 152:
          Button36 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button36).Click += new RoutedEventHandler(this.DeleteSelectedCircuitGroups);
          break;
        case 153:
          CircuitDeviceGrid = (RadGridView)target;
          ((GridViewDataControl)CircuitDeviceGrid).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 154:
          DataColumn72 = (GridViewDataColumn)target;
          break;
        case 155:
          DataColumn73 = (GridViewDataColumn)target;
          break;
        case 156:
          DataColumn74 = (GridViewDataColumn)target;
          break;
        case 157:
          Button37 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button37).Click += new RoutedEventHandler(this.AddPartsToCircuitTemplate);
          break;
        case 158:
          Button38 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button38).Click += new RoutedEventHandler(this.DeleteSelectedCircuitDevices);
          break;
        case 159:
          CircuitGrid = (RadGridView)target;
          ((GridViewDataControl)CircuitGrid).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 160:
          DataColumn75 = (GridViewDataColumn)target;
          break;
        case 161:
          DataColumn76 = (GridViewDataColumn)target;
          break;
        case 162:
          DataColumn77 = (GridViewDataColumn)target;
          break;
        case 163:
          DataColumn78 = (GridViewDataColumn)target;
          break;
        case 164:
          DataColumn79 = (GridViewDataColumn)target;
          break;
        case 165:
          DataColumn80 = (GridViewDataColumn)target;
          break;
        case 166:
          DataColumn81 = (GridViewDataColumn)target;
          break;
        case 167:
          DataColumn82 = (GridViewDataColumn)target;
          break;
        case 168:
          DataColumn83 = (GridViewDataColumn)target;
          break;
        case 169:
          DataColumn84 = (GridViewDataColumn)target;
          break;
        case 170:
          DataColumn85 = (GridViewDataColumn)target;
          break;
        case 171:
          DataColumn86 = (GridViewDataColumn)target;
          break;
        case 172:
          DataColumn87 = (GridViewDataColumn)target;
          break;
        case 173:
          DataColumn88 = (GridViewDataColumn)target;
          break;
        case 174:
          DataColumn89 = (GridViewDataColumn)target;
          break;
        case 175:
          DataColumn90 = (GridViewDataColumn)target;
          break;
        case 176:
          DataColumn91 = (GridViewDataColumn)target;
          break;
        case 177:
          DataColumn92 = (GridViewDataColumn)target;
          break;
        case 178:
          DataColumn93 = (GridViewDataColumn)target;
          break;
        case 179:
          DataColumn94 = (GridViewDataColumn)target;
          break;
        case 180:
          DataColumn95 = (GridViewDataColumn)target;
          break;
        case 181:
          DataColumn96 = (GridViewDataColumn)target;
          break;
        case 182:
          Button39 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button39).Click += new RoutedEventHandler(this.AddCircuit);
          break;
        case 183:
          Button40 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button40).Click += new RoutedEventHandler(this.DuplicateSelectedCircuits);
          break;
        case 184:
          Button41 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button41).Click += new RoutedEventHandler(this.DeleteSelectedCircuits);
          break;
        case 185:
          CircuitLimitGrid = (RadGridView)target;
          ((GridViewDataControl)CircuitLimitGrid).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 186:
          DataColumn97 = (GridViewDataColumn)target;
          break;
        case 187:
          DataColumn98 = (GridViewDataColumn)target;
          break;
        case 188:
          DataColumn99 = (GridViewDataColumn)target;
          break;
        case 189:
          DataColumn100 = (GridViewDataColumn)target;
          break;
        case 190:
          Button42 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button42).Click += new RoutedEventHandler(this.AddCircuitLimit);
          break;
        case 191:
          Button43 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button43).Click += new RoutedEventHandler(this.DeleteSelectedCircuitLimits);
          break;
        case 192:
          GridView19 = (RadGridView)target;
          ((GridViewDataControl)GridView19).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 193:
          GridView20 = (RadGridView)target;
          ((GridViewDataControl)GridView20).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 194:
          Button44 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button44).Click += new RoutedEventHandler(this.AddAssemblyPartsClick);
          break;
        case 195:
          Button45 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button45).Click += new RoutedEventHandler(this.RemoveAssemblyPartsClick);
          break;
        case 196:
          GridView21 = (RadGridView)target;
          ((GridViewDataControl)GridView21).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 197:
          Button46 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button46).Click += new RoutedEventHandler(this.AddSystemClick);
          break;
        case 198:
          Button47 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button47).Click += new RoutedEventHandler(this.RemoveSystemClick);
          break;
        case 199:
          GridView22 = (RadGridView)target;
          ((GridViewDataControl)GridView22).PastingCellClipboardContent += new EventHandler<GridViewCellClipboardEventArgs>(this.OnClipboardCellCancel);
          break;
        case 200:
          Button48 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button48).Click += new RoutedEventHandler(this.AssignSystemToDevicesClick);
          break;
        case 201:
          Button49 = (Telerik.Windows.Controls.RadButton)target;
          ((System.Windows.Controls.Primitives.ButtonBase)Button49).Click += new RoutedEventHandler(this.UnassignSystemFromDevicesClick);
          break;
        case 202:
          TreeView = (RadTreeView)target;
          TreeView.LoadOnDemand += new EventHandler<RadRoutedEventArgs>(this.treeView1_Expanded);
          break;
        default:
          this.isComponentLoaded = true;
          break;
      }
    }
  }
}
