/*
 * Seeds per-network quality-analysis settings and limit rules for FQQ networks using raw SQL. Up
 * copies every parameter row of the 'Other' network into each listed prefix, then sets
 * ServCellInfo MaxValue per network group. It also inserts Battery and XLBattery Drop rules for
 * two IDNACL.COMMS fqq values; these take RuleType, Multiplication and Description from FQQ.IDNAC
 * rows but use a fixed RuleContent. Last, it cross-joins the 38 named IDNAC.COMMS fqq values with
 * every FQQ.IDNAC BatterMultiplication row, so 3 source rows yield 114 inserts. Down deletes by
 * network and fqq name.
 */
using jalnenex.serverdb.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace jalnenex.serverdb.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ServerDataMdfContext))]
    [Migration("20261108120000_AddFqqDesignLimits")]
    public class AddFqqDesignLimits : Migration
    {
        /// <summary>
        /// Six semicolon-separated key=value entries: '&lt;' bounds in ascending order (1, 5, 10,
        /// 15, 21), closed by a '*' entry, with values falling from 3.0 to 2.25 in steps of 0.15.
        /// Up splices it unescaped into an N'...' literal, so it must never contain a single quote.
        /// </summary>
        public const string IdnacCommsDropLimits = "<1=3.0;<5=2.85;<10=2.7;<15=2.55;<21=2.4;*=2.25";

        /// <summary>
        /// Networks that receive a copy of the Other rows in Up. Down deletes every
        /// QualityAnalysisParameterConfig row for each name here, so a name added to this list is
        /// both seeded and wiped.
        /// </summary>
        private static readonly string[] FqqPrefixes = new[]
        {
            "FQQ.BTCT.COCO",
            "FQQ.TELECOM.PTP",
            "FQQ.TELECOM.PMP",
            "FQQ.TELECOM.RACH",
            "FQQ.TELECOM.RRB",
            "FQQ.TELECOM.UL",
            "FQQ.IDNAC.CSR",
            "FQQ.IDNAC.COMMS.CSR",
            "FQQ.IDNACL.CSR",
            "FQQ.IDNACL.COMMS.CSR",
            "FQQ.IDNACL.LTE",
        };

        /// <summary>
        /// The copy loop must run first so the ServCellInfo UPDATEs below find the copied rows. The
        /// RACH and IDNACL.LTE inserts only fill in when Other had no ServCellInfo row to copy.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // QualityAnalysisParameterConfig — copy Other rows for specific prefixes (idempotent per prefix).
            foreach (string prefix in FqqPrefixes)
            {
                // NOT EXISTS on Network plus ParameterName makes a rerun add only the parameters
                // still missing for the prefix; if Other has no rows, nothing is inserted. The
                // prefix goes straight into the SQL text, which works because FqqPrefixes is a
                // fixed list without quotes.
                migrationBuilder.Sql($@"
INSERT INTO QualityAnalysisParameterConfig (Network, ParameterName, MeaningfulName, AlertType, MaxValue)
SELECT N'{prefix}', o.ParameterName, o.MeaningfulName, o.AlertType, o.MaxValue
FROM QualityAnalysisParameterConfig o
WHERE o.Network = N'Other'
AND NOT EXISTS (
    SELECT 1 FROM QualityAnalysisParameterConfig x
    WHERE x.Network = N'{prefix}' AND x.ParameterName = o.ParameterName
);
");
            }

            // UPDATE only touches existing rows: if Other had no ServCellInfo row, these two
            // networks end up with none, because no insert backs this step.
            migrationBuilder.Sql(@"
UPDATE QualityAnalysisParameterConfig
SET MaxValue = N'90,ULTxPower=100,DLTotalTxPower=100'
WHERE Network IN (N'FQQ.IDNAC.COMMS.CSR', N'FQQ.IDNACL.COMMS.CSR')
AND ParameterName = N'ServCellInfo';
");

            // Same pattern for the two TELECOM networks, but with a leading value of 70.
            migrationBuilder.Sql(@"
UPDATE QualityAnalysisParameterConfig
SET MaxValue = N'70,ULTxPower=100,DLTotalTxPower=100'
WHERE Network IN (N'FQQ.TELECOM.PMP', N'FQQ.TELECOM.PTP')
AND ParameterName = N'ServCellInfo';
");

            // Creates the RACH ServCellInfo row only when the copy loop did not. A fresh row gets
            // this descriptive MeaningfulName, while a copied row keeps the name it took from
            // Other.
            migrationBuilder.Sql($@"
INSERT INTO QualityAnalysisParameterConfig (Network, ParameterName, MeaningfulName, AlertType, MaxValue)
SELECT N'FQQ.TELECOM.RACH', N'ServCellInfo', N'ServCellInfo (ATTEMPT-SDU-RRCSetupRequest)', N'DropAlert', N'70'
WHERE NOT EXISTS (SELECT 1 FROM QualityAnalysisParameterConfig WHERE Network = N'FQQ.TELECOM.RACH' AND ParameterName = N'ServCellInfo');
");
            // Runs after the insert so that a row copied from Other is also set to '70', which
            // drops any key=value entries it carried.
            migrationBuilder.Sql(@"
UPDATE QualityAnalysisParameterConfig
SET MaxValue = N'70'
WHERE Network = N'FQQ.TELECOM.RACH'
AND ParameterName = N'ServCellInfo';
");

            // RRB and UL get the same value as the two IDNAC comms networks.
            migrationBuilder.Sql(@"
UPDATE QualityAnalysisParameterConfig
SET MaxValue = N'90,ULTxPower=100,DLTotalTxPower=100'
WHERE Network IN (N'FQQ.TELECOM.RRB', N'FQQ.TELECOM.UL')
AND ParameterName = N'ServCellInfo';
");

            // The row is written only when absent and no UPDATE follows, so a ServCellInfo row
            // already copied from Other keeps its own MaxValue.
            migrationBuilder.Sql(@"
INSERT INTO QualityAnalysisParameterConfig (Network, ParameterName, MeaningfulName, AlertType, MaxValue)
SELECT N'FQQ.IDNACL.LTE', N'ServCellInfo', N'ServCellInfo', N'DropAlert', N'90,ULTxPower=100,DLTotalTxPower=100'
WHERE NOT EXISTS (SELECT 1 FROM QualityAnalysisParameterConfig WHERE Network = N'FQQ.IDNACL.LTE' AND ParameterName = N'ServCellInfo');
");

            // TechType-aware Idnac comms battery limits (legacy fqq FQQ.IDNACL.COMMS.* only — not FQQ.IDNAC.COMMS.*).
            migrationBuilder.Sql(@"
INSERT INTO LimitType (Fqq, RuleType, ModelName, RuleContent, Multiplication, Description)
SELECT 'FQQ.IDNACL.COMMS.CSR', RuleType, 'Battery', N'" + IdnacCommsDropLimits + @"', Multiplication, Description FROM LimitType WHERE Fqq = 'FQQ.IDNAC' AND RuleType = 'Drop' AND ModelName = 'Battery'
UNION ALL SELECT 'FQQ.IDNACL.COMMS.CSR', RuleType, 'XLBattery', N'" + IdnacCommsDropLimits + @"', Multiplication, Description FROM LimitType WHERE Fqq = 'FQQ.IDNAC' AND RuleType = 'Drop' AND ModelName = 'XLBattery'
UNION ALL SELECT 'FQQ.IDNACL.COMMS.FRONTHAUL', RuleType, 'Battery', N'" + IdnacCommsDropLimits + @"', Multiplication, Description FROM LimitType WHERE Fqq = 'FQQ.IDNAC' AND RuleType = 'Drop' AND ModelName = 'Battery'
UNION ALL SELECT 'FQQ.IDNACL.COMMS.FRONTHAUL', RuleType, 'XLBattery', N'" + IdnacCommsDropLimits + @"', Multiplication, Description FROM LimitType WHERE Fqq = 'FQQ.IDNAC' AND RuleType = 'Drop' AND ModelName = 'XLBattery';
");

            // Batter multiplication fqq rows keyed by BatterPerfStat BestOption for comms fqq (same rates as FQQ.IDNAC).
            migrationBuilder.Sql(@"
INSERT INTO LimitType (Fqq, RuleType, ModelName, RuleContent, Multiplication, Description)
SELECT gn.fqq, N'BatterMultiplication', src.ModelName, src.RuleContent, src.Multiplication, src.Description
FROM (VALUES
    (1, N'FQQ.IDNAC.COMMS.CSR'),
    (2, N'FQQ.IDNAC.COMMS.ECSFB'),
    (3, N'FQQ.IDNAC.COMMS.NSAVONR-SASYNCH'),
    (4, N'FQQ.IDNAC.COMMS.NSAVONR-SACONT'),
    (5, N'FQQ.IDNAC.COMMS.NSAVONR-SANC'),
    (6, N'FQQ.IDNAC.COMMS.NSAVONR-SANC-DYN'),
    (7, N'FQQ.IDNAC.COMMS.VOLTE'),
    (8, N'FQQ.IDNAC.COMMS.VONRALL'),
    (9, N'FQQ.IDNAC.COMMS.VONRSPECIFIC'),
    (10, N'FQQ.IDNAC.COMMS.NRDC-LTELEG'),
    (11, N'FQQ.IDNAC.COMMS.NRDC-NRLEG'),
    (12, N'FQQ.IDNAC.COMMS.NRDC-LTELEGIO'),
    (13, N'FQQ.IDNAC.COMMS.NRDC-NRLEGIO'),
    (14, N'FQQ.IDNAC.COMMS.SISAVONSA'),
    (15, N'FQQ.IDNAC.COMMS.SISAVONSA-SASYNCH'),
    (16, N'FQQ.IDNAC.COMMS.SISAVONSA-SACONT'),
    (17, N'FQQ.IDNAC.COMMS.SISAVONSA-SANC'),
    (18, N'FQQ.IDNAC.COMMS.SISAVONSA-SANCDYN'),
    (19, N'FQQ.IDNAC.COMMS.VONRSIB'),
    (20, N'FQQ.IDNAC.COMMS.VONRSIB-MCGONLY'),
    (21, N'FQQ.IDNAC.COMMS.VONRSIB-ENDCSETUPONLY'),
    (22, N'FQQ.IDNAC.COMMS.VONRMIB'),
    (23, N'FQQ.IDNAC.COMMS.VONRMIB-MCGSETUP'),
    (24, N'FQQ.IDNAC.COMMS.VONRMIB-MCGMOD'),
    (25, N'FQQ.IDNAC.COMMS.VONRMIB-MCGRELOC'),
    (26, N'FQQ.IDNAC.COMMS.VONRMIB-ENDCSETUP'),
    (27, N'FQQ.IDNAC.COMMS.VONRMIB-SCGMOD'),
    (28, N'FQQ.IDNAC.COMMS.VONRMIB-ENDCRELEASE'),
    (29, N'FQQ.IDNAC.COMMS.VONRMIB-UETRIGGEREDSCGDEACT'),
    (30, N'FQQ.IDNAC.COMMS.VONRMIB-NETWORKTRIGGEREDSCGDEACT'),
    (31, N'FQQ.IDNAC.COMMS.VONRMIB-NETTRIGGEREDMCGDEACT'),
    (32, N'FQQ.IDNAC.COMMS.VONRMIB-NETTRIGGEREDSNDEACT'),
    (33, N'FQQ.IDNAC.COMMS.SISAVONSA-V3-TYPEASYNC'),
    (34, N'FQQ.IDNAC.COMMS.SISAVONSA-V3-TYPEACONT'),
    (35, N'FQQ.IDNAC.COMMS.SISAVONSA-V3-TYPEANC'),
    (36, N'FQQ.IDNAC.COMMS.SISAVONSA-V3-TYPEANCDYN'),
    (37, N'FQQ.IDNAC.COMMS.VONRMIB-SCGFAILURE'),
    (38, N'FQQ.IDNAC.COMMS.VONRMIB-PBE')
) gn(bo, fqq)
INNER JOIN (
    SELECT Fqq, RuleType, ModelName, RuleContent, Multiplication, Description
    FROM LimitType
    WHERE Fqq = N'FQQ.IDNAC' AND RuleType = N'BatterMultiplication'
) src ON 1 = 1
ORDER BY gn.bo, src.Fqq;
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rows are matched by network name, not by origin, so rows that existed for these
            // prefixes before Up are deleted as well.
            foreach (string prefix in FqqPrefixes)
            {
                migrationBuilder.Sql($@"
DELETE FROM QualityAnalysisParameterConfig
WHERE Network = N'{prefix}';
");
            }

            // Remove the LimitType rows inserted by Up.
            migrationBuilder.Sql(@"
DELETE FROM LimitType
WHERE Fqq IN ('FQQ.IDNACL.COMMS.CSR', 'FQQ.IDNACL.COMMS.FRONTHAUL')
AND RuleType = 'Drop'
AND ModelName IN ('Battery', 'XLBattery');
");

            // This list must stay in step with the VALUES list in Up's BatterMultiplication
            // insert; a name that appears in only one of them leaves rows behind on Down. Every
            // BatterMultiplication row under these fqq values is removed, whatever created it.
            migrationBuilder.Sql(@"
DELETE FROM LimitType
WHERE RuleType = N'BatterMultiplication'
AND Fqq IN (
    N'FQQ.IDNAC.COMMS.CSR',
    N'FQQ.IDNAC.COMMS.ECSFB',
    N'FQQ.IDNAC.COMMS.NSAVONR-SASYNCH',
    N'FQQ.IDNAC.COMMS.NSAVONR-SACONT',
    N'FQQ.IDNAC.COMMS.NSAVONR-SANC',
    N'FQQ.IDNAC.COMMS.NSAVONR-SANC-DYN',
    N'FQQ.IDNAC.COMMS.VOLTE',
    N'FQQ.IDNAC.COMMS.VONRALL',
    N'FQQ.IDNAC.COMMS.VONRSPECIFIC',
    N'FQQ.IDNAC.COMMS.NRDC-LTELEG',
    N'FQQ.IDNAC.COMMS.NRDC-NRLEG',
    N'FQQ.IDNAC.COMMS.NRDC-LTELEGIO',
    N'FQQ.IDNAC.COMMS.NRDC-NRLEGIO',
    N'FQQ.IDNAC.COMMS.SISAVONSA',
    N'FQQ.IDNAC.COMMS.SISAVONSA-SASYNCH',
    N'FQQ.IDNAC.COMMS.SISAVONSA-SACONT',
    N'FQQ.IDNAC.COMMS.SISAVONSA-SANC',
    N'FQQ.IDNAC.COMMS.SISAVONSA-SANCDYN',
    N'FQQ.IDNAC.COMMS.VONRSIB',
    N'FQQ.IDNAC.COMMS.VONRSIB-MCGONLY',
    N'FQQ.IDNAC.COMMS.VONRSIB-ENDCSETUPONLY',
    N'FQQ.IDNAC.COMMS.VONRMIB',
    N'FQQ.IDNAC.COMMS.VONRMIB-MCGSETUP',
    N'FQQ.IDNAC.COMMS.VONRMIB-MCGMOD',
    N'FQQ.IDNAC.COMMS.VONRMIB-MCGRELOC',
    N'FQQ.IDNAC.COMMS.VONRMIB-ENDCSETUP',
    N'FQQ.IDNAC.COMMS.VONRMIB-SCGMOD',
    N'FQQ.IDNAC.COMMS.VONRMIB-ENDCRELEASE',
    N'FQQ.IDNAC.COMMS.VONRMIB-UETRIGGEREDSCGDEACT',
    N'FQQ.IDNAC.COMMS.VONRMIB-NETWORKTRIGGEREDSCGDEACT',
    N'FQQ.IDNAC.COMMS.VONRMIB-NETTRIGGEREDMCGDEACT',
    N'FQQ.IDNAC.COMMS.VONRMIB-NETTRIGGEREDSNDEACT',
    N'FQQ.IDNAC.COMMS.SISAVONSA-V3-TYPEASYNC',
    N'FQQ.IDNAC.COMMS.SISAVONSA-V3-TYPEACONT',
    N'FQQ.IDNAC.COMMS.SISAVONSA-V3-TYPEANC',
    N'FQQ.IDNAC.COMMS.SISAVONSA-V3-TYPEANCDYN',
    N'FQQ.IDNAC.COMMS.VONRMIB-SCGFAILURE',
    N'FQQ.IDNAC.COMMS.VONRMIB-PBE'
);
");
        }
    }
}
