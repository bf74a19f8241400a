// Stands in for the CAD host's .NET API (Autodesk.AutoCAD.DatabaseServices.Table): a grid of text
// cells with row heights and column widths.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Cell
    {
        public string TextString { get; set; } = string.Empty;
        /// <summary>
        /// This stub keeps Value only as text, so a number set here reads back as a string, unlike
        /// the host's cell, which keeps the typed value.
        /// </summary>
        public object Value { get => TextString; set => TextString = value?.ToString() ?? string.Empty; }
        public double? TextHeight { get; set; }
    }

    public class Row
    {
        public double Height { get; set; } = 0.5;
    }

    public class Column
    {
        public double Width { get; set; } = 2.5;
    }

    public class RowsCollection : List<Row> { }
    public class ColumnsCollection : List<Column> { }

    public class CellRange
    {
        private readonly Table _table;
        internal CellRange(Table table) { _table = table; }
        public Cell this[int row, int column] => _table.Grid[row][column];
    }

    public class Table : BlockReference
    {
        internal List<List<Cell>> Grid = new();
        public Table() : base(Point3d.Origin, ObjectId.Null) { }
        public RowsCollection Rows { get; private set; } = new();
        public ColumnsCollection Columns { get; private set; } = new();
        public CellRange Cells => new(this);
        public double Width => Columns.Sum(c => c.Width);
        public double Height => Rows.Sum(r => r.Height);

        /// <summary>Gives the table that many rows and columns of empty cells.</summary>
        public void SetSize(int numRows, int numColumns)
        {
            Rows = new RowsCollection(); Rows.AddRange(Enumerable.Range(0, numRows).Select(_ => new Row()));
            Columns = new ColumnsCollection(); Columns.AddRange(Enumerable.Range(0, numColumns).Select(_ => new Column()));
            Grid = Enumerable.Range(0, numRows).Select(_ => Enumerable.Range(0, numColumns).Select(_ => new Cell()).ToList()).ToList();
        }

        /// <summary>The grid hangs down and right from its position (top-left corner).</summary>
        internal override IEnumerable<Point3d> ExtentPoints() => Rows.Count == 0 || Columns.Count == 0
            ? Array.Empty<Point3d>()
            : new[] { Position, Position + new Vector3d(Width, -Height, 0) };

        internal override void CloneOwned(DBObject source, IdMapping map)
        {
            var src = (Table)source;
            Rows = new RowsCollection(); Rows.AddRange(src.Rows.Select(r => new Row { Height = r.Height }));
            Columns = new ColumnsCollection(); Columns.AddRange(src.Columns.Select(c => new Column { Width = c.Width }));
            Grid = src.Grid.Select(r => r.Select(c => new Cell { TextString = c.TextString, TextHeight = c.TextHeight }).ToList()).ToList();
        }
    }
}
