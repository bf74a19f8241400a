/*
 * Immutable record types that describe a report: sections with titles, headers, style runs, label
 * groups, image paths and background settings, and cells with a position, text, alignment and a
 * padding frame, which grid spans collect. The types only hold data. Each is built through its
 * constructor and compared by the value equality that records provide. The one method passes a
 * report type through as the title it is listed under.
 */
using System.Collections.Generic;

internal static class TableModel
{
    internal enum Alignment
    {
        Left,
        Center
    }

    /// <summary>
    /// None of these fields has an accessor, so code outside this record sees them only through the
    /// generated record equality, which compares every field, lists included, by each field type's
    /// default Equals.
    /// </summary>
    internal sealed record GridSpan
    {
        private readonly int start;

        private readonly int length;

        private readonly int lineLengthPoints;

        private readonly IReadOnlyList<Cell> hyperlinks;

        private readonly IReadOnlyList<double> specialHeights;

        /// <summary>
        /// The two lists are stored as passed rather than copied, so later changes to a list the
        /// caller still holds show through this span.
        /// </summary>
        public GridSpan(int start, int length, int lineLengthPoints, IReadOnlyList<Cell> hyperlinks, IReadOnlyList<double> specialHeights)
        {
            this.start = start;
            this.length = length;
            this.lineLengthPoints = lineLengthPoints;
            this.hyperlinks = hyperlinks;
            this.specialHeights = specialHeights;
        }
    }

    /// <summary>
    /// Because this is a record, two paddings with the same four ints are equal, and so are cells
    /// whose frames match that way.
    /// </summary>
    internal sealed record Padding
    {
        private readonly int start;

        private readonly int length;

        private readonly int top;

        private readonly int lineHeight;

        public Padding(int start, int length, int top, int lineHeight)
        {
            this.start = start;
            this.length = length;
            this.top = top;
            this.lineHeight = lineHeight;
        }
    }

    /// <summary>
    /// Title is the only member readable from outside. Its init accessor lets a with expression
    /// produce a renamed section, while the synthesized copy keeps every other field, lists by
    /// reference.
    /// </summary>
    internal sealed record ReportSection
    {
        private readonly string title;

        private readonly IReadOnlyList<string> headers;

        private readonly IReadOnlyList<NamedValue> styleRuns;

        private readonly IReadOnlyList<LabelGroup> tables;

        private readonly IReadOnlyList<string> imagePaths;

        private readonly string backgroundImagePath;

        private readonly double? backgroundWidthInches;

        private readonly double? backgroundHeightInches;

        private readonly bool hideFromPopupMenu;

        private readonly bool disableInDynamicBlock;

        private readonly bool useWildcardsForText;

        public string Title
        {
            get
            {
                return title;
            }
            init
            {
                title = value;
            }
        }

        /// <summary>
        /// Every argument is assigned unchanged. Nulls in the nullable background sizes or in any
        /// reference argument are stored as given.
        /// </summary>
        public ReportSection(string title, IReadOnlyList<string> headers, IReadOnlyList<NamedValue> styleRuns, IReadOnlyList<LabelGroup> tables, IReadOnlyList<string> imagePaths, string backgroundImagePath, double? backgroundWidthInches, double? backgroundHeightInches, bool hideFromPopupMenu, bool disableInDynamicBlock, bool useWildcardsForText)
        {
            this.title = title;
            this.headers = headers;
            this.styleRuns = styleRuns;
            this.tables = tables;
            this.imagePaths = imagePaths;
            this.backgroundImagePath = backgroundImagePath;
            this.backgroundWidthInches = backgroundWidthInches;
            this.backgroundHeightInches = backgroundHeightInches;
            this.hideFromPopupMenu = hideFromPopupMenu;
            this.disableInDynamicBlock = disableInDynamicBlock;
            this.useWildcardsForText = useWildcardsForText;
        }
    }

    /// <summary>
    /// Rows and caption stay private, so groups are told apart only by record equality over both
    /// fields.
    /// </summary>
    internal sealed record LabelGroup
    {
        private readonly IReadOnlyList<string> rows;

        private readonly string caption;

        public LabelGroup(IReadOnlyList<string> rows, string caption)
        {
            this.rows = rows;
            this.caption = caption;
        }
    }

    /// <summary>
    /// The style mask is kept as a plain int with no check on its range, and its bits carry no
    /// meaning in this record.
    /// </summary>
    internal sealed record NamedValue
    {
        private readonly string fontName;

        private readonly int styleMask;

        public NamedValue(string fontName, int styleMask)
        {
            this.fontName = fontName;
            this.styleMask = styleMask;
        }
    }

    /// <summary>
    /// Row and Column have init accessors, so a with expression can move a cell to another position
    /// while its text, flags, alignment and frame are copied over.
    /// </summary>
    internal sealed record Cell
    {
        private readonly int row;

        private readonly int column;

        private readonly string text;

        private readonly bool underline;

        private readonly Alignment alignment;

        private readonly bool hardLineBreak;

        private readonly Padding frame;

        public int Row
        {
            get
            {
                return row;
            }
            init
            {
                row = value;
            }
        }

        public int Column
        {
            get
            {
                return column;
            }
            init
            {
                column = value;
            }
        }

        public Cell(int row, int column, string text, bool underline, Alignment alignment, bool hardLineBreak, Padding frame)
        {
            this.row = row;
            this.column = column;
            this.text = text;
            this.underline = underline;
            this.alignment = alignment;
            this.hardLineBreak = hardLineBreak;
            this.frame = frame;
        }
    }

    /// <summary>The title a report table is listed under: its report type.</summary>
    internal static string ReportTitle(string reportType) => reportType;
}
