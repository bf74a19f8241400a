/*
 * Defines the data shapes a circuit report is assembled from. There are level nodes that share the
 * ILevelNode contract, each holding a fixed triple of weights and three lists of circuit records,
 * plus group and parent nodes that nest them, and flat row types for circuit hierarchy data. The
 * two static text arrays are resolved through StringLookup once, when the type is initialized.
 * Every level node constructor sets its name and three empty record lists before its weights. A
 * NodeWithChildren is created with a LevelNodeA already in its level list.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

internal sealed partial class CircuitReportBuilder
{
  /// <summary>
  /// Built once during type initialization with six entries; an exception from StringLookup here
  /// would surface as a TypeInitializationException instead of at a call site.
  /// </summary>
  private static readonly string[] LookupTextsA = new string[6]
  {
    StringLookup.LookupString(735561088L).ToString(),
    StringLookup.LookupString(735561004L).ToString(),
    StringLookup.LookupString(735561111L).ToString(),
    StringLookup.LookupString(735561009L).ToString(),
    StringLookup.LookupString(735560966L).ToString(),
    StringLookup.LookupString(735560976L).ToString()
  };
  /// <summary>
  /// Seven entries, resolved right after LookupTextsA because static field initializers run in
  /// textual order.
  /// </summary>
  private static readonly string[] LookupTextsB = new string[7]
  {
    StringLookup.LookupString(735561057L).ToString(),
    StringLookup.LookupString(735561087L).ToString(),
    StringLookup.LookupString(735561032L).ToString(),
    StringLookup.LookupString(735561049L).ToString(),
    StringLookup.LookupString(735561045L).ToString(),
    StringLookup.LookupString(735560891L).ToString(),
    StringLookup.LookupString(735560880L).ToString()
  };

  private sealed partial class LevelNodeA : CircuitReportBuilder.ILevelNode
  {
    private string name;
    /// <summary>
    /// Starts as null, and the ILevelNode SetExtent signature allows null to be passed in as well.
    /// </summary>
    private int? extent;
    /// <summary>
    /// Readonly weights fixed by the constructor: 8, 4 and 2 here, the same triple as LevelNodeB,
    /// adding up to 14, against 16 for LevelNodeC and LevelNodeD.
    /// </summary>
    private readonly int weightA;
    private readonly int weightB;
    private readonly int weightC;
    private IList<CircuitReportBuilder.CircuitRecord> children;
    private IList<CircuitReportBuilder.CircuitRecord> childrenB;
    private IList<CircuitReportBuilder.CircuitRecord> childrenC;

    public LevelNodeA()
    {
      this.Name = StringLookup.LookupString(735561153L).ToString();
      // Each construction creates three new, separate empty lists and passes them through the
      // interface setters, so no list instance made here is handed to more than one node.
      this.SetChildren(new List<CircuitReportBuilder.CircuitRecord>());
      this.SetChildrenB(new List<CircuitReportBuilder.CircuitRecord>());
      this.SetChildrenC(new List<CircuitReportBuilder.CircuitRecord>());
      this.weightA = 8;
      this.weightB = 4;
      this.weightC = 2;
    }

    public string Name
    {
      get
      {
        return this.name;
      }
      set
      {
        this.name = value;
      }
    }
  }

  private sealed partial class LevelNodeB : CircuitReportBuilder.ILevelNode
  {
    private string name;
    private int? extent;
    private readonly int weightA;
    private readonly int weightB;
    private readonly int weightC;
    private IList<CircuitReportBuilder.CircuitRecord> children;
    private IList<CircuitReportBuilder.CircuitRecord> childrenB;
    private IList<CircuitReportBuilder.CircuitRecord> childrenC;

    public LevelNodeB()
    {
      this.Name = StringLookup.LookupString(735561211L).ToString();
      this.SetChildren(new List<CircuitReportBuilder.CircuitRecord>());
      this.SetChildrenB(new List<CircuitReportBuilder.CircuitRecord>());
      this.SetChildrenC(new List<CircuitReportBuilder.CircuitRecord>());
      // Same weights as LevelNodeA; the two classes differ only in the lookup value used for their
      // name.
      this.weightA = 8;
      this.weightB = 4;
      this.weightC = 2;
    }

    public string Name
    {
      get
      {
        return this.name;
      }
      set
      {
        this.name = value;
      }
    }
  }

  private sealed partial class NamedGroupNode
  {
    private string name;
    private string labelA;
    private string labelB;
    private IList<CircuitReportBuilder.NodeWithChildren> nodes;
    private string labelC;

    /// <summary>
    /// Only the node list is set up; the name and the three labels stay null until assigned, so
    /// readers of them must allow for null.
    /// </summary>
    public NamedGroupNode()
    {
      this.SetNodes(new List<CircuitReportBuilder.NodeWithChildren>());
    }

    public string Name
    {
      get
      {
        return this.name;
      }
      set
      {
        this.name = value;
      }
    }
  }

  private sealed partial class LevelNodeC : CircuitReportBuilder.ILevelNode
  {
    private string name;
    private int? extent;
    private readonly int weightA;
    private readonly int weightB;
    private readonly int weightC;
    private IList<CircuitReportBuilder.CircuitRecord> children;
    private IList<CircuitReportBuilder.CircuitRecord> childrenB;
    private IList<CircuitReportBuilder.CircuitRecord> childrenC;

    public LevelNodeC()
    {
      this.Name = StringLookup.LookupString(735561207L).ToString();
      this.SetChildren(new List<CircuitReportBuilder.CircuitRecord>());
      this.SetChildrenB(new List<CircuitReportBuilder.CircuitRecord>());
      this.SetChildrenC(new List<CircuitReportBuilder.CircuitRecord>());
      // All 16 goes to weightA and the other two are zero, the mirror of LevelNodeD, which puts
      // its 16 on weightB.
      this.weightA = 16;
      this.weightB = 0;
      this.weightC = 0;
    }

    public string Name
    {
      get
      {
        return this.name;
      }
      set
      {
        this.name = value;
      }
    }
  }

  /// <summary>
  /// With no constructor, its seven strings and eight nullable ints all start as null.
  /// </summary>
  private sealed class ColumnSettings
  {
    private string textA;
    private string textB;
    private string textC;
    private string textD;
    private string textE;
    private string textF;
    private string textG;
    private int? valueA;
    private int? valueB;
    private int? valueC;
    private int? valueD;
    private int? valueE;
    private int? valueF;
    private int? valueG;
    private int? valueH;
  }

  /// <summary>
  /// One number paired with two Guid identifiers, all left at their default values until set.
  /// </summary>
  internal sealed class PointHolder
  {
    private double value;
    private Guid idA;
    private Guid idB;
  }

  private sealed partial class NodeWithChildren
  {
    private string name;
    private readonly int levelCount;
    private IList<CircuitReportBuilder.ILevelNode> levels;

    /// <summary>
    /// The level list is created and handed to SetLevels before GetLevels is called to add the
    /// first level, a LevelNodeA.
    /// </summary>
    public NodeWithChildren()
    {
      this.SetLevels(new List<CircuitReportBuilder.ILevelNode>());
      // Fixed at 6 even though the list starts with a single level, so this value does not follow
      // the list's length.
      this.levelCount = 6;
      this.GetLevels().Add(new CircuitReportBuilder.LevelNodeA());
    }

    public string Name
    {
      get
      {
        return this.name;
      }
      set
      {
        this.name = value;
      }
    }
  }

  /// <summary>
  /// Properties map straight onto the fields: ID to objectId, TagName to text and SortOrder to
  /// index; an unset SortOrder reads 0 and an unset ID is the default ObjectId.
  /// </summary>
  internal sealed class ObjectIdHolder
  {
    private int index;
    private string text;
    private ObjectId objectId;

    public ObjectId ID { get => objectId; set => objectId = value; }
    public string TagName { get => text; set => text = value; }
    public int SortOrder { get => index; set => index = value; }
  }

  private sealed partial class LevelNodeD : CircuitReportBuilder.ILevelNode
  {
    private string name;
    private int? extent;
    private readonly int weightA;
    private readonly int weightB;
    private readonly int weightC;
    private IList<CircuitReportBuilder.CircuitRecord> children;
    private IList<CircuitReportBuilder.CircuitRecord> childrenB;
    private IList<CircuitReportBuilder.CircuitRecord> childrenC;

    public LevelNodeD()
    {
      this.Name = StringLookup.LookupString(735561171L).ToString();
      this.SetChildren(new List<CircuitReportBuilder.CircuitRecord>());
      this.SetChildrenB(new List<CircuitReportBuilder.CircuitRecord>());
      this.SetChildrenC(new List<CircuitReportBuilder.CircuitRecord>());
      this.weightA = 0;
      this.weightB = 16;
      this.weightC = 0;
    }

    public string Name
    {
      get
      {
        return this.name;
      }
      set
      {
        this.name = value;
      }
    }
  }

  /// <summary>
  /// Holds eleven strings (textA to textK), four nullable ints and an int level; with no
  /// constructor its strings start null, unlike the row classes below, whose strings default to
  /// empty.
  /// </summary>
  private sealed class CircuitRecord
  {
    private Guid id;
    private string textA;
    private string textB;
    private string textC;
    private string textD;
    private string textE;
    private string textF;
    private string textG;
    private string textH;
    private string textI;
    private string textJ;
    private int? valueA;
    private int? valueB;
    private int? valueC;
    private int? valueD;
    private string textK;
    private int level;
  }

  /// <summary>
  /// String properties default to empty so they can be read without null checks, except
  /// DeviceEntityHandle, which starts null.
  /// </summary>
  private class CircuitHierarchyRow
  {
    public string CircuitName { get; set; } = string.Empty;

    public string ParentCircuitName { get; set; } = string.Empty;

    public string CircuitPath { get; set; } = string.Empty;

    public string dyn_Panel { get; set; } = string.Empty;

    public string PartNo { get; set; } = string.Empty;

    public string ConnectionType { get; set; } = string.Empty;

    public string OutputCircuitName { get; set; } = string.Empty;

    public int CircuitLevel { get; set; }

    public Guid CircuitId { get; set; }

    /// <summary>
    /// Both sequences are nullable here, while CircuitHierarchyTableRow holds MasterSequence and
    /// Sequence as plain ints, so a null has to become a number before it can be copied into a row
    /// of that kind.
    /// </summary>
    public int? MasterSequence { get; set; }

    public int? DeviceSequence { get; set; }

    public Guid? CircuitDeviceId { get; set; }

    public Guid? DeviceDrawingId { get; set; }

    public string DeviceEntityHandle { get; set; }

    public bool? IsPassthrough { get; set; }
  }

  /// <summary>
  /// Every string property, DeviceEntityHandle included, starts as empty, and the two battery
  /// current decimals start at 0.
  /// </summary>
  private class CircuitHierarchyTableRow
  {
    public string CircuitName { get; set; } = string.Empty;

    public string ParentCircuitName { get; set; } = string.Empty;

    public string CircuitPath { get; set; } = string.Empty;

    public string CircuitOriginEntityHandle { get; set; } = string.Empty;

    public string dyn_Panel { get; set; } = string.Empty;

    public string DeviceEntityHandle { get; set; } = string.Empty;

    public string PartNo { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string ConnectionType { get; set; } = string.Empty;

    public string OutputCircuitName { get; set; } = string.Empty;

    public string dyn_DeviceLabel { get; set; } = string.Empty;

    public string dyn_WattString { get; set; } = string.Empty;

    public string dyn_CandelaString { get; set; } = string.Empty;

    public int CircuitLevel { get; set; }

    public Guid CircuitId { get; set; }

    public Guid? CircuitOriginDrawingId { get; set; }

    public Guid? DeviceDrawingId { get; set; }

    public int MasterSequence { get; set; }

    public int Sequence { get; set; }

    public decimal BatteryCalcCurrentStdby { get; set; }

    public decimal BatteryCalcCurrentAlarm { get; set; }

    public bool? IsPassthrough { get; set; }

    public Guid? OutputCircuitId { get; set; }
  }

  /// <summary>
  /// Implemented by the four LevelNode classes, so a NodeWithChildren can keep different kinds in
  /// one list typed by this interface.
  /// </summary>
  private interface ILevelNode
  {
    string Name { get; set; }

    void SetExtent(int? value);

    int ComputeWeight();

    int CountMembers();

    int ComputeDepth();

    /// <summary>
    /// These three setters are what each level node constructor uses to install its empty record
    /// lists.
    /// </summary>
    void SetChildren(IList<CircuitReportBuilder.CircuitRecord> value);

    void SetChildrenB(IList<CircuitReportBuilder.CircuitRecord> value);

    void SetChildrenC(IList<CircuitReportBuilder.CircuitRecord> value);
  }
}
