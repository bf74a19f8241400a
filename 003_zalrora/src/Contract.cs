/*
 * Registers two block form factory entries through assembly attributes. Both entries share the
 * icon paths, the image and the template function string, and only the first sets a Group. That
 * function is named as a text string, so renaming its target is not checked at compile time.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Windows.Markup;
using EntityCache;
using FireCAD_Modular_App.Services;
using Telerik.Windows.Controls.GridView;
using SytaRa.Interfaces;
[assembly: AssemblyDescription("")]
[assembly: BlockFormFactory(ActionText = "FireCAD_2024_test", HelpMessage = "s FireCADtest", IconPath = "Resources/Icons/FireCADBlock_16.png", Group = "FireCAD_2024_test", LargeIconPath = "Resources/Icons/FireCADBlock_32.png", Image = "Resources/Images/FireCADBlock.png", GetDBTempalatesInFunc = "zalrora.ДвижокШапки+GetTables")]
[assembly: BlockFormFactory(ActionText = "Проверка-тест", HelpMessage = "s FireCADtest", IconPath = "Resources/Icons/FireCADBlock_16.png", LargeIconPath = "Resources/Icons/FireCADBlock_32.png", Image = "Resources/Images/FireCADBlock.png", GetDBTempalatesInFunc = "zalrora.ДвижокШапки+GetTables")]
public class Contract {
	
}
