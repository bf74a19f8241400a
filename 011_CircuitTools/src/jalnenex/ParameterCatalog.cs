/*
 * Defines a static catalog of parameter definitions together with the small types that describe
 * parameters and hold their values. Every text in it, from names and labels to choices and
 * translation pairs, is fetched from StringLookup by numeric key when the class is first used, and
 * the fields in this file are initialized from top to bottom. Parameters lists each definition in
 * a fixed order. Each definition is tagged with a ParameterScope and a ParameterKind, which decide
 * whether it carries range bounds or choice and label arrays. ValueStore keeps string values in
 * sorted dictionaries: one general map plus one map per circuit Guid. SavedItem wraps a ValueStore
 * together with name, saved and note strings.
 */
using System.Text.Json;

namespace jalnenex;

internal static partial class ParameterCatalog
{
    /// <summary>
    /// Seven entries, the same count as DefaultLabels and ColumnHeaders. The first entry uses the
    /// same lookup key as the first entry of DefaultLabels, so both arrays start with the same
    /// string.
    /// </summary>
    private static readonly string[] DefaultNames = [StringLookup.LookupString(735302850), StringLookup.LookupString(735302879), StringLookup.LookupString(735302697), StringLookup.LookupString(735302713), StringLookup.LookupString(735302666), StringLookup.LookupString(735302681), StringLookup.LookupString(735302766)];
    /// <summary>
    /// Entries two through seven use the same lookup keys, in the same order, as the first six
    /// choice labels of the second Choice definition in Parameters. Those labels therefore always
    /// resolve to the same strings as these defaults.
    /// </summary>
    private static readonly string[] DefaultLabels = [StringLookup.LookupString(735302850), StringLookup.LookupString(735302780), StringLookup.LookupString(735302733), StringLookup.LookupString(735302748), StringLookup.LookupString(735303596), StringLookup.LookupString(735303602), StringLookup.LookupString(735303558)];

    /// <summary>
    /// Built once as a List and exposed only through IReadOnlyList, so the order is fixed by this
    /// initializer. Entries created with new set scope and kind explicitly. Choice entries pass
    /// null for both bounds and then two arrays; in every Choice entry here the arrays have equal
    /// length (5, 7, 2, 3 and 3 items). Number and Int entries pass bounds as the seventh and
    /// eighth arguments, and int literals such as 1 and 50 convert implicitly to double?. Bool,
    /// Names and ElevationNames entries pass only six arguments, leaving the rest at their
    /// defaults.
    /// </summary>
    internal static readonly IReadOnlyList<ParameterDefinition> Parameters = new List<ParameterDefinition>
    {
        new(StringLookup.LookupString(735400361), StringLookup.LookupString(735303659), StringLookup.LookupString(735303665), ParameterScope.Riser, ParameterKind.Choice, StringLookup.LookupString(735303628), null, null, [StringLookup.LookupString(735304086), StringLookup.LookupString(735304185), StringLookup.LookupString(735304180), StringLookup.LookupString(735304154), StringLookup.LookupString(735303979)], [StringLookup.LookupString(735303973), StringLookup.LookupString(735303965), StringLookup.LookupString(735304025), StringLookup.LookupString(735303860), StringLookup.LookupString(735303929)]),
        new(StringLookup.LookupString(735541551), StringLookup.LookupString(735303741), StringLookup.LookupString(735303705), ParameterScope.Riser, ParameterKind.Choice, StringLookup.LookupString(735303700), null, null, [StringLookup.LookupString(735304456), StringLookup.LookupString(735304472), StringLookup.LookupString(735304558), StringLookup.LookupString(735304573), StringLookup.LookupString(735304525), StringLookup.LookupString(735304531), StringLookup.LookupString(735541721)], [StringLookup.LookupString(735302780), StringLookup.LookupString(735302733), StringLookup.LookupString(735302748), StringLookup.LookupString(735303596), StringLookup.LookupString(735303602), StringLookup.LookupString(735303558), StringLookup.LookupString(735541721)]),
        new(StringLookup.LookupString(735304354), StringLookup.LookupString(735304323), StringLookup.LookupString(735303705), ParameterScope.Riser, ParameterKind.Names, StringLookup.LookupString(735304417)),
        Define(StringLookup.LookupString(735304262), StringLookup.LookupString(735560309)),
        Define(StringLookup.LookupString(735305133), StringLookup.LookupString(735305140)),
        Define(StringLookup.LookupString(735305094), StringLookup.LookupString(735568631)),
        Define(StringLookup.LookupString(735305197), StringLookup.LookupString(735561784)),
        Define(StringLookup.LookupString(735305206), StringLookup.LookupString(735305172)),
        Define(StringLookup.LookupString(735305020), StringLookup.LookupString(735564424)),
        Define(StringLookup.LookupString(735304978), StringLookup.LookupString(735305074)),
        Define(StringLookup.LookupString(735305055), StringLookup.LookupString(735559641), StringLookup.LookupString(735304891), StringLookup.LookupString(735304886), false),
        Define(StringLookup.LookupString(735304758), StringLookup.LookupString(735559460), StringLookup.LookupString(735304891), StringLookup.LookupString(735304810), false),
        Define(StringLookup.LookupString(735305613), StringLookup.LookupString(735559450), StringLookup.LookupString(735304891), StringLookup.LookupString(735305700), false),
        Define(StringLookup.LookupString(735305596), StringLookup.LookupString(735305553), StringLookup.LookupString(735304891), StringLookup.LookupString(735305352), false),
        Define(StringLookup.LookupString(735305248), StringLookup.LookupString(735305229), StringLookup.LookupString(735304891), StringLookup.LookupString(735305324), false),
        Define(StringLookup.LookupString(735306139), StringLookup.LookupString(735306233), StringLookup.LookupString(735303665), StringLookup.LookupString(735306194), false),
        Define(StringLookup.LookupString(735540994), StringLookup.LookupString(735306054), StringLookup.LookupString(735303665), StringLookup.LookupString(735305894), false),
        Define(StringLookup.LookupString(735305738), StringLookup.LookupString(735305744), StringLookup.LookupString(735303705), StringLookup.LookupString(735305852), false),
        Define(StringLookup.LookupString(735306675), StringLookup.LookupString(735559411), StringLookup.LookupString(735303705), StringLookup.LookupString(735306643), false),
        Define(StringLookup.LookupString(735306550), StringLookup.LookupString(735306512), StringLookup.LookupString(735422970), StringLookup.LookupString(735306572), false),
        Define(StringLookup.LookupString(735306391), StringLookup.LookupString(735306486), StringLookup.LookupString(735422970), StringLookup.LookupString(735306448), false),
        Define(StringLookup.LookupString(735307173), StringLookup.LookupString(735307142), StringLookup.LookupString(735307233), 0.0001, 999999d, StringLookup.LookupString(735307251), false),
        Define(StringLookup.LookupString(735307133), StringLookup.LookupString(735307096), StringLookup.LookupString(735307233), 0.0001, 999999d, StringLookup.LookupString(735306939), false),
        Define(StringLookup.LookupString(735306959), StringLookup.LookupString(735306792), StringLookup.LookupString(735307233), 0.0001, 999999d, StringLookup.LookupString(735306762), false),
        Define(StringLookup.LookupString(735306869), StringLookup.LookupString(735527411), StringLookup.LookupString(735307233), 1d, 999999d, StringLookup.LookupString(735306846), false),
        new(StringLookup.LookupString(735307749), StringLookup.LookupString(735307727), StringLookup.LookupString(735307233), ParameterScope.Project, ParameterKind.Number, StringLookup.LookupString(735307740), 0.0001, 999999),
        new(StringLookup.LookupString(735307449), StringLookup.LookupString(735307395), StringLookup.LookupString(735307233), ParameterScope.Project, ParameterKind.Number, StringLookup.LookupString(735307498), 0.0001, 999999),
        Define(StringLookup.LookupString(735307291), StringLookup.LookupString(735307363), StringLookup.LookupString(735307233), 0d, 999999d, StringLookup.LookupString(735307343), false),
        Define(StringLookup.LookupString(735308191), StringLookup.LookupString(735308286), StringLookup.LookupString(735307233), 0.0001, 999999d, StringLookup.LookupString(735308248), false),
        Define(StringLookup.LookupString(735308133), StringLookup.LookupString(735527075), StringLookup.LookupString(735307233), 0.0001, 999999d, StringLookup.LookupString(735308102), false),
        Define(StringLookup.LookupString(735307910), StringLookup.LookupString(735308008), StringLookup.LookupString(735307233), 10d, 999999d, StringLookup.LookupString(735307977), false),
        Define(StringLookup.LookupString(735307780), StringLookup.LookupString(735307886), StringLookup.LookupString(735307233), 20d, 999999d, StringLookup.LookupString(735307888), false),
        Define(StringLookup.LookupString(735308725), StringLookup.LookupString(735308703), StringLookup.LookupString(735307233), 0.0001, 999999d, StringLookup.LookupString(735308772), true),
        Define(StringLookup.LookupString(735308549), StringLookup.LookupString(735527406), StringLookup.LookupString(735422970), StringLookup.LookupString(735308655), false),
        Define(StringLookup.LookupString(735308464), StringLookup.LookupString(735308440), StringLookup.LookupString(735307233), StringLookup.LookupString(735308530), false),
        Define(StringLookup.LookupString(735308393), StringLookup.LookupString(735308355), StringLookup.LookupString(735307233), StringLookup.LookupString(735309221), false),
        Define(StringLookup.LookupString(735309271), StringLookup.LookupString(735309107), StringLookup.LookupString(735303705), StringLookup.LookupString(735309155), false),
        Define(StringLookup.LookupString(735308985), StringLookup.LookupString(735559194), StringLookup.LookupString(735303705), StringLookup.LookupString(735308954), false),
        Define(StringLookup.LookupString(735309019), StringLookup.LookupString(735308858), StringLookup.LookupString(735422970), StringLookup.LookupString(735308826), false),
        Define(StringLookup.LookupString(735309604), StringLookup.LookupString(735309575), StringLookup.LookupString(735422970), StringLookup.LookupString(735309664), false),
        new(StringLookup.LookupString(735309441), StringLookup.LookupString(735309544), StringLookup.LookupString(735309559), ParameterScope.Riser, ParameterKind.Choice, StringLookup.LookupString(735309530), null, null, [StringLookup.LookupString(735309383), StringLookup.LookupString(735309395)], [StringLookup.LookupString(735310242), StringLookup.LookupString(735309395)]),
        Define(StringLookup.LookupString(735540217), StringLookup.LookupString(735310262), StringLookup.LookupString(735310308), StringLookup.LookupString(735310285), false),
        Define(StringLookup.LookupString(735310042), StringLookup.LookupString(735309861), StringLookup.LookupString(735310308), StringLookup.LookupString(735309850), false),
        Define(StringLookup.LookupString(735310723), StringLookup.LookupString(735310823), StringLookup.LookupString(735310308), StringLookup.LookupString(735310815), false),
        Define(StringLookup.LookupString(735310562), StringLookup.LookupString(735310531), StringLookup.LookupString(735310308), StringLookup.LookupString(735310375), false),
        Define(StringLookup.LookupString(735311279), StringLookup.LookupString(735527024), StringLookup.LookupString(735310308), StringLookup.LookupString(735311285), false),
        new(StringLookup.LookupString(735311142), StringLookup.LookupString(735311116), StringLookup.LookupString(735310308), ParameterScope.Riser, ParameterKind.ElevationNames, StringLookup.LookupString(735311203)),
        Define(StringLookup.LookupString(735311006), StringLookup.LookupString(735527001), StringLookup.LookupString(735310308), StringLookup.LookupString(735311099), false),
        Define(StringLookup.LookupString(735310853), StringLookup.LookupString(735527841), StringLookup.LookupString(735310308), StringLookup.LookupString(735310946), false),
        Define(StringLookup.LookupString(735540775), StringLookup.LookupString(735311769), StringLookup.LookupString(735310308), StringLookup.LookupString(735311817), false),
        Define(StringLookup.LookupString(735311697), StringLookup.LookupString(735311543), StringLookup.LookupString(735310308), StringLookup.LookupString(735311597), false),
        Define(StringLookup.LookupString(735311427), StringLookup.LookupString(735312294), StringLookup.LookupString(735310308), StringLookup.LookupString(735312280), false),
        Define(StringLookup.LookupString(735312135), StringLookup.LookupString(735527887), StringLookup.LookupString(735310308), StringLookup.LookupString(735312230), false),
        Define(StringLookup.LookupString(735312001), StringLookup.LookupString(735527720), StringLookup.LookupString(735310308), StringLookup.LookupString(735312096), false),
        Define(StringLookup.LookupString(735311964), StringLookup.LookupString(735527689), StringLookup.LookupString(735310308), StringLookup.LookupString(735312829), false),
        new(StringLookup.LookupString(735539850), StringLookup.LookupString(735527700), StringLookup.LookupString(735309559), ParameterScope.Riser, ParameterKind.Choice, StringLookup.LookupString(735312860), null, null, [StringLookup.LookupString(735539903), StringLookup.LookupString(735539948), StringLookup.LookupString(735312450)], [StringLookup.LookupString(735312466), StringLookup.LookupString(735313343), StringLookup.LookupString(735313283)]),
        new(StringLookup.LookupString(735313379), StringLookup.LookupString(735313353), StringLookup.LookupString(735309559), ParameterScope.Riser, ParameterKind.Int, StringLookup.LookupString(735313365), 1, 50),
        Define(StringLookup.LookupString(735536783), StringLookup.LookupString(735527750), StringLookup.LookupString(735309559), StringLookup.LookupString(735313119), false),
        Define(StringLookup.LookupString(735313667), StringLookup.LookupString(735313686), StringLookup.LookupString(735309559), 200d, 100000d, StringLookup.LookupString(735313777), false),
        Define(StringLookup.LookupString(735313423), StringLookup.LookupString(735527607), StringLookup.LookupString(735309559), StringLookup.LookupString(735313425), false),
        Define(StringLookup.LookupString(735281483), StringLookup.LookupString(735281501), StringLookup.LookupString(735309559), 200d, 100000d, StringLookup.LookupString(735281343), false),
        Define(StringLookup.LookupString(735281211), StringLookup.LookupString(735527568), StringLookup.LookupString(735310308), StringLookup.LookupString(735281171), false),
        new(StringLookup.LookupString(735282085), StringLookup.LookupString(735282063), StringLookup.LookupString(735282069), ParameterScope.Riser, ParameterKind.Choice, StringLookup.LookupString(735282169), null, null, [StringLookup.LookupString(735281921), StringLookup.LookupString(735281939), StringLookup.LookupString(735282028)], [StringLookup.LookupString(735282046), StringLookup.LookupString(735281989), StringLookup.LookupString(735281838)]),
        new(StringLookup.LookupString(735303069), StringLookup.LookupString(735281844), StringLookup.LookupString(735281823), ParameterScope.Circuit, ParameterKind.Bool, StringLookup.LookupString(735281901)),
        new(StringLookup.LookupString(735400548), StringLookup.LookupString(735539197), StringLookup.LookupString(735281823), ParameterScope.Circuit, ParameterKind.Bool, StringLookup.LookupString(735281730)),
        new(StringLookup.LookupString(735400522), StringLookup.LookupString(735561583), StringLookup.LookupString(735281823), ParameterScope.Circuit, ParameterKind.Int, StringLookup.LookupString(735282432), 1, 999),
        new(StringLookup.LookupString(735303051), StringLookup.LookupString(735282549), StringLookup.LookupString(735281823), ParameterScope.Circuit, ParameterKind.Bool, StringLookup.LookupString(735282501)),
        new(StringLookup.LookupString(735537782), StringLookup.LookupString(735537782), StringLookup.LookupString(735281823), ParameterScope.Circuit, ParameterKind.Int, StringLookup.LookupString(735282181), 0, 99),
        new(StringLookup.LookupString(735283045), StringLookup.LookupString(735283021), StringLookup.LookupString(735281823), ParameterScope.Circuit, ParameterKind.Bool, StringLookup.LookupString(735283039)),
    };

    /// <summary>
    /// Built with StringComparer.Ordinal, so a key matches only on exact, case-sensitive
    /// characters. The initializer assigns through the indexer, so a repeated key would keep its
    /// last value instead of throwing. The mapping is many-to-one and cannot be inverted: fourteen
    /// of the 35 keys share one target value and eight share another.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> Translations = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [StringLookup.LookupString(735282698)] = StringLookup.LookupString(735282711),
        [StringLookup.LookupString(735282756)] = StringLookup.LookupString(735283635),
        [StringLookup.LookupString(735283681)] = StringLookup.LookupString(735283662),
        [StringLookup.LookupString(735283679)] = StringLookup.LookupString(735283514),
        [StringLookup.LookupString(735283477)] = StringLookup.LookupString(735283572),
        [StringLookup.LookupString(735283360)] = StringLookup.LookupString(735283662),
        [StringLookup.LookupString(735283342)] = StringLookup.LookupString(735283349),
        [StringLookup.LookupString(735283425)] = StringLookup.LookupString(735283397),
        [StringLookup.LookupString(735283413)] = StringLookup.LookupString(735283397),
        [StringLookup.LookupString(735283213)] = StringLookup.LookupString(735283349),
        [StringLookup.LookupString(735283221)] = StringLookup.LookupString(735283274),
        [StringLookup.LookupString(735284154)] = StringLookup.LookupString(735283274),
        [StringLookup.LookupString(735284125)] = StringLookup.LookupString(735284223),
        [StringLookup.LookupString(735284189)] = StringLookup.LookupString(735284028),
        [StringLookup.LookupString(735283972)] = StringLookup.LookupString(735284065),
        [StringLookup.LookupString(735284046)] = StringLookup.LookupString(735284065),
        [StringLookup.LookupString(735283872)] = StringLookup.LookupString(735284028),
        [StringLookup.LookupString(735283847)] = StringLookup.LookupString(735284028),
        [StringLookup.LookupString(735283937)] = StringLookup.LookupString(735284028),
        [StringLookup.LookupString(735283912)] = StringLookup.LookupString(735284028),
        [StringLookup.LookupString(735283754)] = StringLookup.LookupString(735284028),
        [StringLookup.LookupString(735283765)] = StringLookup.LookupString(735284028),
        [StringLookup.LookupString(735283740)] = StringLookup.LookupString(735284028),
        [StringLookup.LookupString(735283839)] = StringLookup.LookupString(735284028),
        [StringLookup.LookupString(735283794)] = StringLookup.LookupString(735284028),
        [StringLookup.LookupString(735284616)] = StringLookup.LookupString(735284028),
        [StringLookup.LookupString(735284714)] = StringLookup.LookupString(735283662),
        [StringLookup.LookupString(735284684)] = StringLookup.LookupString(735284028),
        [StringLookup.LookupString(735284543)] = StringLookup.LookupString(735283662),
        [StringLookup.LookupString(735284501)] = StringLookup.LookupString(735283662),
        [StringLookup.LookupString(735284549)] = StringLookup.LookupString(735284028),
        [StringLookup.LookupString(735284402)] = StringLookup.LookupString(735284028),
        [StringLookup.LookupString(735284458)] = StringLookup.LookupString(735283662),
        [StringLookup.LookupString(735284426)] = StringLookup.LookupString(735283662),
        [StringLookup.LookupString(735284267)] = StringLookup.LookupString(735283662),
    };

    /// <summary>
    /// Produces multi-line indented JSON. A single shared instance is kept because
    /// JsonSerializerOptions caches type metadata and becomes read-only after its first use, so its
    /// settings cannot be changed afterwards.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Seven headers, the same count as DefaultNames and DefaultLabels. The readonly modifier fixes
    /// only the array reference; writing to an element would change that header for every reader in
    /// the process.
    /// </summary>
    internal static readonly string[] ColumnHeaders =
    [
        StringLookup.LookupString(735284278),
        StringLookup.LookupString(735285005),
        StringLookup.LookupString(735284860),
        StringLookup.LookupString(735285605),
        StringLookup.LookupString(735285276),
        StringLookup.LookupString(735286233),
        StringLookup.LookupString(735285942)
    ];

    /// <summary>
    /// Tags a ParameterDefinition with the level its value belongs to. Riser is member 0, so an
    /// unset ParameterScope value reads as Riser.
    /// </summary>
    internal enum ParameterScope
    {
        /// <summary>
        /// Used by most direct constructor calls in Parameters, including every Choice, Names and
        /// ElevationNames entry.
        /// </summary>
        Riser,
        /// <summary>
        /// Used by exactly two entries in Parameters, both of Number kind with bounds 0.0001 to
        /// 999999.
        /// </summary>
        Project,
        /// <summary>
        /// The six Circuit entries close the Parameters list: four Bool and two Int.
        /// </summary>
        Circuit
    }

    /// <summary>
    /// In the direct constructor calls of Parameters, the kind matches the optional arguments
    /// passed: bounds for Int and Number, choice and label arrays for Choice, and nothing extra for
    /// the rest. Bool is member 0, so it is the default value.
    /// </summary>
    internal enum ParameterKind
    {
        Bool,
        /// <summary>
        /// Int bounds in Parameters are whole numbers held as double?, namely 1 to 50, 1 to 999 and
        /// 0 to 99.
        /// </summary>
        Int,
        Number,
        /// <summary>
        /// The only kind given choices and choiceLabels arrays in Parameters.
        /// </summary>
        Choice,
        /// <summary>
        /// Names and ElevationNames are each used by exactly one entry, both of Riser scope, with
        /// no bounds or arrays.
        /// </summary>
        Names,
        ElevationNames
    }

    /// <summary>
    /// A record with an explicit constructor rather than a positional one, so it has no Deconstruct
    /// and exposes only Name. Its synthesized equality and hash code still compare all four private
    /// fields. Two keys with the same Name but a different id, type or detail are unequal. The
    /// synthesized ToString prints public members only, so it shows Name alone.
    /// </summary>
    internal sealed record CircuitKey
    {
        private readonly string name;
        /// <summary>
        /// Nullable, so a key can be built without a circuit Guid; in equality, null matches only
        /// null.
        /// </summary>
        private readonly Guid? id;
        private readonly string type;
        private readonly string detail;

        /// <summary>
        /// Stores the arguments exactly as given, with no null checks or trimming. Because of that,
        /// the string comparisons in equality are exact and ordinal.
        /// </summary>
        public CircuitKey(string name, Guid? id, string type, string detail)
        {
            this.name = name;
            this.id = id;
            this.type = type;
            this.detail = detail;
        }

        /// <summary>
        /// The init accessor lets a with-expression replace the name while copying id, type and
        /// detail unchanged into the new key.
        /// </summary>
        public string Name
        {
            get => name;
            init => name = value;
        }
    }

    /// <summary>
    /// Equality is synthesized over all eleven fields. The two array fields compare by reference,
    /// so definitions built with separate arrays of identical content are unequal. Only Name is
    /// public, so ToString shows only the name.
    /// </summary>
    internal sealed record ParameterDefinition
    {
        private readonly string name;
        private readonly string label;
        private readonly string category;
        private readonly ParameterScope scope;
        private readonly ParameterKind kind;
        private readonly string description;
        /// <summary>
        /// Null when a kind has no range; the Bool, Choice, Names and ElevationNames entries built
        /// with new leave both bounds null.
        /// </summary>
        private readonly double? minimum;
        private readonly double? maximum;
        /// <summary>
        /// Paired with choiceLabels. Both arrays are null except on Choice entries, where they have
        /// the same length in every entry of Parameters.
        /// </summary>
        private readonly string[]? choices;
        private readonly string[]? choiceLabels;
        /// <summary>
        /// Defaults to false; none of the direct constructor calls in Parameters passes more than
        /// ten arguments, so none of them sets it.
        /// </summary>
        private readonly bool flag;

        /// <summary>
        /// Argument order matters here. The Choice entries in Parameters pass null, null for the
        /// bounds only so that the two arrays land in the choices and choiceLabels parameters by
        /// position.
        /// </summary>
        public ParameterDefinition(string name, string label, string category, ParameterScope scope, ParameterKind kind, string description, double? minimum = null, double? maximum = null, string[]? choices = null, string[]? choiceLabels = null, bool flag = false)
        {
            this.name = name;
            this.label = label;
            this.category = category;
            this.scope = scope;
            this.kind = kind;
            this.description = description;
            this.minimum = minimum;
            this.maximum = maximum;
            this.choices = choices;
            this.choiceLabels = choiceLabels;
            this.flag = flag;
        }

        /// <summary>
        /// As in CircuitKey, init lets a with-expression rename a copy while every other field
        /// carries over. The array references are copied rather than the arrays themselves, so the
        /// copy shares them.
        /// </summary>
        public string Name
        {
            get => name;
            init => name = value;
        }
    }

    /// <summary>
    /// A mutable class, so unlike the records above it compares by reference. Name and Saved start
    /// as empty strings and each instance gets its own ValueStore, so a new item never exposes null
    /// for those three. Note alone starts out null.
    /// </summary>
    internal sealed class SavedItem
    {
        private string? note;
        private string name = string.Empty;
        private string saved = string.Empty;
        /// <summary>
        /// Created per instance, so two items share a store only if the same store is assigned to
        /// both through the setter.
        /// </summary>
        private ValueStore state = new();

        public string Name
        {
            get => name;
            set => name = value;
        }

        public string Saved
        {
            get => saved;
            set => saved = value;
        }

        public string? Note
        {
            get => note;
            set => note = value;
        }

        /// <summary>
        /// The setter swaps the whole store. The previous store and its dictionaries stay unchanged
        /// for any code still holding a reference to them.
        /// </summary>
        public ValueStore State
        {
            get => state;
            set => state = value;
        }
    }

    /// <summary>
    /// Positional record, so its properties are named exactly as the parameters, elevation and
    /// Name6, and equality compares both. decimal keeps the elevation as an exact base-10 value:
    /// 1.5m and 1.50m compare equal, though they print differently.
    /// </summary>
    internal sealed record ElevationEntry(decimal elevation, string Name6);

    /// <summary>
    /// Values holds one flat map of string pairs, and Circuits holds a separate map for each
    /// circuit Guid. The initial Values map uses an ordinal comparer, so its keys enumerate in
    /// exact character-code order, with uppercase ASCII before lowercase.
    /// </summary>
    internal sealed class ValueStore
    {
        /// <summary>
        /// Ordinal order, for example: the keys "B", "a" and "A" enumerate as A, B, a, because the
        /// codes are 65, 66 and 97.
        /// </summary>
        private SortedDictionary<string, string> values = new(StringComparer.Ordinal);
        /// <summary>
        /// The outer Dictionary has no defined enumeration order; only each inner map is sorted.
        /// The inner maps are created by whoever adds them, so each one sorts by whatever comparer
        /// it was built with.
        /// </summary>
        private Dictionary<Guid, SortedDictionary<string, string>> circuits = new();

        public SortedDictionary<string, string> Values
        {
            get => values;
            // Assigning replaces the map along with its comparer. The ordinal ordering then holds
            // only if the new map was itself built with an ordinal comparer.
            set => values = value;
        }

        public Dictionary<Guid, SortedDictionary<string, string>> Circuits
        {
            get => circuits;
            // Replacing this drops every per-circuit map at once; readers holding the old
            // dictionary keep seeing the old entries.
            set => circuits = value;
        }
    }

    /// <summary>
    /// Holds two delegates fixed at construction and a done flag. The constructor leaves the flag
    /// alone, so it starts false.
    /// </summary>
    internal sealed class ActionPair
    {
        private readonly Action first;
        private readonly Action second;
        private bool done;

        internal ActionPair(Action first, Action second)
        {
            this.first = first;
            this.second = second;
        }
    }
}
