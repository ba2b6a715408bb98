using System.IO.Compression;
using System.Text.Json;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Apache.Arrow.Types;

namespace FMPlayerDb.Decode;

/// <summary>
/// The .arrows container: one zip holding a manifest and one Arrow IPC stream per table. The
/// manifest lists the tables in order with each one's CREATE statement and row count.
/// </summary>
/// <remarks>
/// Integers travel as int64, reals as double, and text as a dictionary of utf8 terms under int32
/// indices, so a repeated club or nation name is stored once. A table with no rows is a stream
/// with a schema and no batch.
/// </remarks>
public static class ArrowContainer
{
    private const string ManifestEntry = "manifest.json";
    private const string TableExtension = ".arrow";

    private static readonly DictionaryType TextType = new(Int32Type.Default, StringType.Default, false);

    /// <summary>
    /// Writes the tables into a new container at <paramref name="outputPath"/>, asking
    /// <paramref name="load"/> for each table by its index in <paramref name="tables"/> only when
    /// it is written, and returns the container's size in bytes.
    /// </summary>
    /// <remarks>
    /// The container is written beside its destination and moved into place once whole, so a
    /// failed write leaves any earlier container as it was.
    /// </remarks>
    public static long Write(string outputPath, IReadOnlyList<(string Name, string CreateSql)> tables,
        Func<int, CareerTable> load, IProgress<string>? progress = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(load);

        var full = Path.GetFullPath(outputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // A partial file of its own, so two builds writing the same cache at once do not collide;
        // the last one moved into place stands.
        var partial = full + "." + Guid.NewGuid().ToString("N") + ".partial";

        try
        {
            var manifest = new List<ManifestTable>(tables.Count);
            using (var file = File.Create(partial))
            using (var archive = new ZipArchive(file, ZipArchiveMode.Create))
            {
                for (var index = 0; index < tables.Count; index++)
                {
                    var (name, createSql) = tables[index];
                    var table = load(index);
                    progress?.Report($"Writing {name}");

                    var entry = archive.CreateEntry(name + TableExtension, CompressionLevel.Fastest);
                    using (var stream = entry.Open())
                        WriteTable(stream, table);
                    manifest.Add(new ManifestTable(name, createSql, table.Rows));
                }

                var manifestEntry = archive.CreateEntry(ManifestEntry, CompressionLevel.Fastest);
                using var manifestStream = manifestEntry.Open();
                JsonSerializer.Serialize(manifestStream, new Manifest(ArrowLayer.FormatVersion, manifest));
            }

            File.Move(partial, full, overwrite: true);
        }
        catch
        {
            // Nothing half-written is left where a later read could take it for a container.
            File.Delete(partial);
            throw;
        }

        return new FileInfo(full).Length;
    }

    /// <summary>Reads a whole container back into a layer.</summary>
    /// <exception cref="InvalidDataException">The container is not one this class wrote, or a table's
    /// rows do not match its manifest.</exception>
    public static CareerLayer Read(string containerPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(containerPath);

        using var file = File.OpenRead(containerPath);
        using var archive = new ZipArchive(file, ZipArchiveMode.Read);
        var tables = new List<CareerTable>();
        foreach (var (name, createSql, rows) in ReadManifest(archive))
        {
            using var stream = OpenTable(archive, name);
            tables.Add(ReadTable(stream, name, createSql, rows));
        }
        return new CareerLayer(tables);
    }

    /// <summary>The tables the container holds, in order: name, CREATE statement and row count.</summary>
    public static IReadOnlyList<(string Name, string CreateSql, long Rows)> ReadManifest(ZipArchive archive)
    {
        ArgumentNullException.ThrowIfNull(archive);

        var entry = archive.GetEntry(ManifestEntry)
            ?? throw new InvalidDataException("The container has no manifest.");
        Manifest? manifest;
        try
        {
            using var stream = entry.Open();
            manifest = JsonSerializer.Deserialize<Manifest>(stream);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The container's manifest does not read.", ex);
        }

        if (manifest?.Tables is null || manifest.Format != ArrowLayer.FormatVersion)
            throw new InvalidDataException($"The container is not format {ArrowLayer.FormatVersion}.");
        return manifest.Tables.Select(t => (t.Name, t.CreateSql, t.Rows)).ToList();
    }

    /// <summary>The Arrow IPC stream of one table. The caller disposes it.</summary>
    public static Stream OpenTable(ZipArchive archive, string name)
    {
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var entry = archive.GetEntry(name + TableExtension)
            ?? throw new InvalidDataException($"The container lists {name} and does not hold it.");
        return entry.Open();
    }

    private static void WriteTable(Stream stream, CareerTable table)
    {
        var fields = table.Columns.Select(column => new Field(column.Name, column.Kind switch
        {
            CareerColumnKind.Integer => Int64Type.Default,
            CareerColumnKind.Real => DoubleType.Default,
            _ => TextType,
        }, nullable: true));
        var schema = new Schema(fields, null);

        using var writer = new ArrowStreamWriter(stream, schema, leaveOpen: true);
        // The schema goes first even when no batch follows, so an empty table keeps its columns.
        writer.WriteStart();
        // One batch holds the whole table, so each text column has one dictionary.
        if (table.Rows > 0)
        {
            var arrays = table.Columns.Select(column => BuildArray(column, table.Rows)).ToList();
            using var batch = new RecordBatch(schema, arrays, table.Rows);
            writer.WriteRecordBatch(batch);
        }
        writer.WriteEnd();
    }

    private static IArrowArray BuildArray(CareerColumn column, int rows)
    {
        switch (column.Kind)
        {
            case CareerColumnKind.Integer:
            {
                var builder = new Int64Array.Builder().Reserve(rows);
                for (var row = 0; row < rows; row++)
                {
                    if (column.GetInt(row) is { } value) builder.Append(value);
                    else builder.AppendNull();
                }
                return builder.Build();
            }
            case CareerColumnKind.Real:
            {
                var builder = new DoubleArray.Builder().Reserve(rows);
                for (var row = 0; row < rows; row++)
                {
                    if (column.GetReal(row) is { } value) builder.Append(value);
                    else builder.AppendNull();
                }
                return builder.Build();
            }
            default:
            {
                var terms = new Dictionary<string, int>(StringComparer.Ordinal);
                var termBuilder = new StringArray.Builder();
                var indices = new Int32Array.Builder().Reserve(rows);
                for (var row = 0; row < rows; row++)
                {
                    if (column.GetText(row) is not { } text)
                    {
                        indices.AppendNull();
                        continue;
                    }
                    if (!terms.TryGetValue(text, out var index))
                    {
                        index = terms.Count;
                        terms.Add(text, index);
                        termBuilder.Append(text);
                    }
                    indices.Append(index);
                }
                return new DictionaryArray(TextType, indices.Build(), termBuilder.Build());
            }
        }
    }

    private static CareerTable ReadTable(Stream stream, string name, string createSql, long rows)
    {
        using var reader = new ArrowStreamReader(stream);
        var batch = reader.ReadNextRecordBatch();
        var schema = reader.Schema;
        if (schema is null)
            throw new InvalidDataException($"{name} carries no schema.");

        var columns = schema.FieldsList
            .Select(field => (field.Name, KindOf(name, field.DataType)))
            .ToList();
        var table = new CareerTable(name, createSql, columns, checked((int)rows));

        var row = 0;
        for (; batch is not null; batch = reader.ReadNextRecordBatch())
        {
            using (batch)
            {
                if (row + batch.Length > rows)
                    throw new InvalidDataException($"{name} should hold {rows} rows and holds more.");
                for (var i = 0; i < columns.Count; i++)
                    Fill(table.Columns[i], batch.Column(i), row);
                row += batch.Length;
            }
        }

        if (row != rows)
            throw new InvalidDataException($"{name} should hold {rows} rows and the container held {row}.");
        return table;
    }

    private static CareerColumnKind KindOf(string table, IArrowType type) => type switch
    {
        Int8Type or Int16Type or Int32Type or Int64Type => CareerColumnKind.Integer,
        DoubleType => CareerColumnKind.Real,
        StringType or DictionaryType => CareerColumnKind.Text,
        _ => throw new InvalidDataException($"{table} holds a {type.Name} column, which a layer does not carry."),
    };

    private static void Fill(CareerColumn column, IArrowArray array, int offset)
    {
        for (var i = 0; i < array.Length; i++)
        {
            var row = offset + i;
            if (array.IsNull(i))
            {
                column.SetNull(row);
                continue;
            }

            switch (array)
            {
                case Int8Array a: column.SetInt(row, a.GetValue(i)!.Value); break;
                case Int16Array a: column.SetInt(row, a.GetValue(i)!.Value); break;
                case Int32Array a: column.SetInt(row, a.GetValue(i)!.Value); break;
                case Int64Array a: column.SetInt(row, a.GetValue(i)!.Value); break;
                case DoubleArray a: column.SetReal(row, a.GetValue(i)!.Value); break;
                case StringArray a: column.SetText(row, a.GetString(i)); break;
                case DictionaryArray a:
                    column.SetText(row, ((StringArray)a.Dictionary).GetString(((Int32Array)a.Indices).GetValue(i)!.Value));
                    break;
                default:
                    throw new InvalidDataException($"{column.Name} arrived as {array.Data.DataType.Name}.");
            }
        }
    }

    private sealed record Manifest(int Format, List<ManifestTable> Tables);

    private sealed record ManifestTable(string Name, string CreateSql, long Rows);
}
