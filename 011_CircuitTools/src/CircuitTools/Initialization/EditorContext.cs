using Autodesk.AutoCAD.EditorInput;

namespace CircuitTools.Initialization;

/// <summary>
/// The editor a command prompts on, and the keyword last typed at its selection prompt.
/// </summary>
public class EditorContext
{
    public Editor Editor { get; set; }

    public string Keyword { get; private set; }

    /// <summary>Keeps the keyword typed during the selection and echoes it on the command line.</summary>
    public void OnKeywordInput(object sender, SelectionTextInputEventArgs e)
    {
        Keyword = e.Input;
        Editor?.WriteMessage($"\n{e.Input}\n");
    }
}
