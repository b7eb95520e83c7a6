/*
 * Runs the built PGDBconverterExe as a separate process per conversion, then checks what it wrote
 * by running GDAL's ogrinfo on the output and matching its text. A shared SQLite database is built
 * once from pgdb.sql with the sqlite3 tool, and the tests reach it either as a PGeo source or as a
 * plain ODBC source. The tests cover a full conversion, an output folder that already exists, and
 * several set-up failures, each identified by the program's exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// Each test starts the built program as a user does, one process a run, and reads the output back with ogrinfo.
public class JobTests
{
    /// <summary>
    /// CallerFilePath fills in this file's path at build time, so Here is the test source folder
    /// and not the output folder. That is why pgdb.sql and the gdal folder are found from it.
    /// </summary>
    static readonly string Here = Source();
    static readonly string Gdal = Path.Combine(Here, "..", "..", "gdal");
    /// <summary>
    /// Static fields initialise in textual order, so Here and Work must stay above Db, because
    /// MakeDatabase uses both. All tests share this one temporary folder and database.
    /// </summary>
    static readonly string Work = Directory.CreateTempSubdirectory("pgdb").FullName;
    static readonly string Db = MakeDatabase();

    static string Source([CallerFilePath] string file = "") => Path.GetDirectoryName(file);

    static string MakeDatabase()
    {
        string db = Path.Combine(Work, "pgdb.sqlite");
        // The sqlite3 exit code is ignored, so a failed build of the database shows up only in the
        // tests' own assertions.
        Run("sqlite3", db, ".read " + Path.Combine(Here, "pgdb.sql"));
        return db;
    }

    static (int code, string output) Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using Process process = Process.Start(start);
        // Standard output is read to its end before WaitForExit. Otherwise a child that fills the
        // pipe would block, and the wait would never return. Standard error is not redirected.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>
    /// Only the exit code is kept. The tests expect 1 after a conversion, 0 when the output already
    /// exists, and 10 when set-up fails.
    /// </summary>
    static int Convert(params string[] args) => Run(Path.Combine(AppContext.BaseDirectory, "PGDBconverterExe"), args).code;

    static string Output(string name) => Path.Combine(Work, name);

    static string Read(string gdb, params string[] args) => Run("ogrinfo", ["-ro", gdb, .. args]).output;

    [Fact]
    public void PersonalGeodatabase()
    {
        string gdb = Output("pgeo.gdb");
        Assert.Equal(1, Convert("PGeo:DRIVER=SQLite3;Database=" + Db, gdb, Gdal));
        string all = Read(gdb, "-al");
        Assert.Contains("OGRFeature(Wells):1\n  NAME (String) = north\n  POINT (1 2)", all);
        Assert.Contains("OGRFeature(Wells):2\n  NAME (String) = south\n  POINT (3 4)", all);
        Assert.DoesNotContain("lost", all);
        // OBJECTID must not appear as a copied field, and no written feature may contain the text
        // "lost".
        Assert.DoesNotContain("OBJECTID (", all);
        Assert.Contains("  OWNER (String) = bowtie\n  MULTIPOLYGON", all);
        Assert.Contains("  ACRES (String) = 123456", all);
        Assert.Contains("OGRFeature(Gauges):1\n  POINT ZM (5 6 7 8)", all);
        // The SQLite dialect's ST_IsValid gives 1 only when the written Parcels shapes are valid.
        Assert.Contains("v (Integer) = 1", Read(gdb, "-dialect", "SQLite", "-sql", "SELECT ST_IsValid(SHAPE) AS v FROM Parcels"));
        string wells = Read(gdb, "-so", "Wells");
        Assert.Contains("Geometry: Point", wells);
        Assert.Contains("ID[\"EPSG\",4326]", wells);
        // The plain listing must end with all four layers in this order, each with its geometry
        // type; Owners has none.
        Assert.EndsWith("\nLayer: Wells (Point)\nLayer: Parcels (Multi Polygon)\nLayer: Gauges (3D Measured Point)\nLayer: Owners (None)\n", Read(gdb));
    }

    [Fact]
    public void OtherOdbcSource()
    {
        string gdb = Output("odbc.gdb");
        Assert.Equal(1, Convert("ODBC:DRIVER=SQLite3;Database=" + Db, gdb, Gdal));
        // Read as plain ODBC, no layer gets geometry, Owners comes before Gauges, and ACRES is
        // written as Integer rather than String.
        Assert.EndsWith("\nLayer: Wells (None)\nLayer: Parcels (None)\nLayer: Owners (None)\nLayer: Gauges (None)\n", Read(gdb));
        Assert.Contains("  ACRES (Integer) = 123456", Read(gdb, "-al"));
    }

    [Fact]
    public void ExistingOutput()
    {
        string gdb = Directory.CreateDirectory(Output("existing.gdb")).FullName;
        File.WriteAllText(Path.Combine(gdb, "keep"), "mine");
        Assert.Equal(0, Convert("PGeo:DRIVER=SQLite3;Database=" + Db, gdb, Gdal));
        // The folder must still hold only the keep file, with its text unchanged.
        Assert.Equal([Path.Combine(gdb, "keep")], Directory.GetFileSystemEntries(gdb));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(gdb, "keep")));
    }

    [Fact]
    public void SetUpFails()
    {
        string gdb = Output("setup.gdb");
        string noProj = Directory.CreateDirectory(Output("noproj/projlib")).Parent.FullName;
        // Each of these set-up failures must give 10 and create no output: no third argument, a
        // folder holding only an empty projlib, a missing input file, or an output inside a
        // missing folder.
        Assert.Equal(10, Convert("PGeo:DRIVER=SQLite3;Database=" + Db, gdb));
        Assert.Equal(10, Convert("PGeo:DRIVER=SQLite3;Database=" + Db, gdb, noProj));
        Assert.False(Directory.Exists(gdb));
        Assert.Equal(10, Convert(Output("missing.mdb"), Output("missing.gdb"), Gdal));
        Assert.Equal(10, Convert("PGeo:DRIVER=SQLite3;Database=" + Db, Output("nodir/out.gdb"), Gdal));
    }
}
