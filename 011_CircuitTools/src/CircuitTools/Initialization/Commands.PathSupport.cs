using Autodesk.AutoCAD.EditorInput;

namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        /// <summary>The keyword last typed at atreplace_devices' selection prompt.</summary>
        private readonly EditorContext replaceKeywords = new EditorContext();

        /// <summary>Keeps and echoes the keyword typed at the selection prompt, as atreplace_blockrefs' editor context does.</summary>
        private void SetFilterFromPrompt(object sender, SelectionTextInputEventArgs e)
        {
            replaceKeywords.Editor = sender as Editor;
            replaceKeywords.OnKeywordInput(sender, e);
        }

        /// <summary>The spline commands' record keys (other-version names).</summary>
        private static class Constants
        {
            internal static class CanERISCustom
            {
                internal static class Constants
                {
                    internal static class SplineConstants
                    {
                        /// <summary>A spline's segment record: the same key as a path's.</summary>
                        internal const string ESplineSegmentInfo = amtsdata.GlobalConstants.XREC_SEGMENTS;
                    }
                }
            }
        }
    }
}
