/*
 * These tests run the report writer as a separate process and check its contract from end to end.
 * Each test writes a RenderRequest as JSON to a temp folder and starts the writer with --request
 * and --response paths. The tests then check the exit code, the RenderResponse the writer wrote
 * back, and, when it saved a workbook, the cells read back through ClosedXML. Exit code 0 means
 * success, 1 means a failed render that still writes a response, and 2 means bad arguments.
 */
using System.Diagnostics;
using AlriMex.ReportContract.Protocol;
using ClosedXML.Excel;
using Xunit;

namespace Program.Tests.ReportWriter;

public class ReportWriterProgramTests
{
    /// <summary>
    /// The writer DLL is started through the dotnet host from the test output folder, with both
    /// output streams redirected. Standard error is read to the end before waiting for exit. The
    /// exit code and the error text come back together so a failing assertion can show the writer's
    /// stderr.
    /// </summary>
    private static (int exitCode, string stderr) RunWriter(params string[] args)
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "AlriMex.ReportWriter.dll");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        psi.ArgumentList.Add(dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Major roll-forward lets the writer DLL run on a newer major runtime than the one it
        // targets.
        psi.Environment["DOTNET_ROLL_FORWARD"] = "Major";
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, err);
    }

    [Fact]
    public void GenericSheetRequestIsSavedAsWorkbookHoldingTheRequestValues()
    {
        var dir = Directory.CreateTempSubdirectory("writer").FullName;
        // The payload is written as JSON: its model types stand in both the writer and the plug-in.
        var request = new RenderRequest
        {
            Kind = ReportRenderKind.GenericSheet,
            Mode = RenderMode.SaveToFile,
            OutputPath = Path.Combine(dir, "out.xlsx"),
            PayloadJson = """{"Items":[{"WorksheetName":"Panels","Cells":[{"Row":1,"Column":1,"Text":"Panel FACP-1"},{"Row":2,"Column":3,"Numeric":42.5}]}]}""",
        };
        // The writer reads the request only from this file, so it must be on disk before the
        // process starts.
        File.WriteAllText(Path.Combine(dir, "req.json"), ReportJson.Serialize(request));

        var (code, err) = RunWriter("--request", Path.Combine(dir, "req.json"), "--response", Path.Combine(dir, "resp.json"));

        // The stderr text is passed as the failure message, so a non-zero exit shows why the
        // writer failed.
        Assert.True(code == 0, err);
        var response = ReportJson.Deserialize<RenderResponse>(File.ReadAllText(Path.Combine(dir, "resp.json")))!;
        Assert.True(response.Success);
        // The payload holds one item, so the response reports one sheet.
        Assert.Equal(1, response.SheetCount);
        using var workbook = new XLWorkbook(request.OutputPath);
        var sheet = workbook.Worksheet("Panels");
        Assert.Equal("Panel FACP-1", sheet.Cell(1, 1).GetString());
        Assert.Equal(42.5, sheet.Cell(2, 3).GetDouble());
    }

    [Fact]
    public void SheetNamedWithSquareBracketsIsSavedUnderUnderscores()
    {
        var dir = Directory.CreateTempSubdirectory("writer").FullName;
        var request = new RenderRequest
        {
            Kind = ReportRenderKind.GenericSheet,
            Mode = RenderMode.SaveToFile,
            OutputPath = Path.Combine(dir, "out.xlsx"),
            PayloadJson = """{"Items":[{"WorksheetName":"FACP [1]","Cells":[{"Row":1,"Column":1,"Text":"Panel FACP-1"}]}]}""",
        };
        File.WriteAllText(Path.Combine(dir, "req.json"), ReportJson.Serialize(request));

        var (code, err) = RunWriter("--request", Path.Combine(dir, "req.json"), "--response", Path.Combine(dir, "resp.json"));

        Assert.True(code == 0, err);
        using var workbook = new XLWorkbook(request.OutputPath);
        // Each square bracket becomes an underscore, so "FACP [1]" is saved as "FACP _1_".
        Assert.Equal("Panel FACP-1", workbook.Worksheet("FACP _1_").Cell(1, 1).GetString());
    }

    [Fact]
    public void BadArgumentsExitTwoAndAFailedRenderExitsOneWithItsError()
    {
        // A request file that does not exist counts as bad arguments and exits with 2.
        Assert.Equal(2, RunWriter("--request", "/nonexistent/req.json", "--response", "x.json").exitCode);

        var dir = Directory.CreateTempSubdirectory("writer").FullName;
        // SchemaVersion 99 is one the writer rejects. The render fails with exit code 1, but a
        // response file is still written with Success false and the error text.
        var request = new RenderRequest { Kind = ReportRenderKind.GenericSheet, SchemaVersion = 99, PayloadJson = "{}" };
        File.WriteAllText(Path.Combine(dir, "req.json"), ReportJson.Serialize(request));
        var (code, _) = RunWriter("--request", Path.Combine(dir, "req.json"), "--response", Path.Combine(dir, "resp.json"));

        Assert.Equal(1, code);
        var response = ReportJson.Deserialize<RenderResponse>(File.ReadAllText(Path.Combine(dir, "resp.json")))!;
        Assert.False(response.Success);
        Assert.Contains("schema mismatch", response.ErrorMessage);
    }
}
