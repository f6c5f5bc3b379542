/*
 * Converts bgm data between XML files and an in-memory BgmData through one shared
 * ExtendedXmlSerializer, which builds immutable types through their constructors and writes
 * TimeSpans in its own text format. Loading reads a file, runs it through the embedded input XSLT
 * and deserializes it. It then follows includes recursively and merges every item into a single
 * BgmData. Saving splits the data into one file per track, a unit-weights file and an FSM config
 * file, then writes a root file that includes them and lists music paths. Every written document
 * is serialized, passed through the output XSLT, then reformatted with the shared writer settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using ExtendedXmlSerializer;
using ExtendedXmlSerializer.Configuration;
using ExtendedXmlSerializer.ContentModel.Conversion;
using ExtendedXmlSerializer.Core.Specifications;

namespace CoronaBGMPlayer;

public static class XmlInterop
{
    /// <summary>
    /// Gets the <see cref="IExtendedXmlSerializer"/> instance used for XML serialization and deserialization.
    /// </summary>
    public static IExtendedXmlSerializer Serializer { get; }

    /// <summary>
    /// Writes a TimeSpan in its standard text form with trailing zeros trimmed, keeping at least
    /// two digits after the last separator. Reads text that leaves out the leading hour components.
    /// </summary>
    private sealed class TimeSpanConverter : IConverter<TimeSpan>
    {
        public string Format(TimeSpan instance)
        {
            // TrimEnd removes every trailing zero, so 1.5 s turns from "00:00:01.5000000" into
            // "00:00:01.5".
            var ret = instance.ToString().TrimEnd('0');

            // add missing trailing zeroes
            if (!char.IsDigit(ret[^1]))
            {
                // Trimming can empty the last group completely: TimeSpan.Zero becomes "00:00:", so
                // one zero is put back here and a second one below, giving "00:00:00".
                ret += "0";
            }

            // A single digit left after a separator gets a second one, so "00:00:01.5" becomes
            // "00:00:01.50".
            if (!char.IsDigit(ret[^2]))
            {
                ret += "0";
            }

            return ret;
        }

        /// <summary>
        /// Tells the serializer which member types this converter handles.
        /// </summary>
        public bool IsSatisfiedBy(TypeInfo parameter)
        {
            return typeof(TimeSpan).IsAssignableFrom(parameter);
        }

        public TimeSpan Parse(string data)
        {
            // add leading 2 hour components if missing to avoid using Timespan.Format
            for (var i = data.Count(c => c == ':'); i < 2; i++)
            {
                data = "00:" + data;
            }

            return TimeSpan.Parse(data);
        }
    }

    /// <summary>
    /// Gets the <see cref="Encoding"/> used to encode XML content (files).
    /// </summary>
    public static Encoding Encoding { get; } = new UTF8Encoding(false);

    /// <summary>
    /// Gets the <see cref="XmlWriterSettings"/> used to create XML content.
    /// </summary>
    public static XmlWriterSettings Settings => new()
    {
        Indent = true,
        IndentChars = "    ",
        NewLineOnAttributes = true,
        Encoding = Encoding
    };

    /// <summary>
    /// Gets the <see cref="XslCompiledTransform"/> used to preprocess input before deserializing it.
    /// </summary>
    public static XslCompiledTransform InputProcessor { get; }

    /// <summary>
    /// Gets the <see cref="XslCompiledTransform"/> used to postprocess input after serializing it.
    /// </summary>
    public static XslCompiledTransform OutputProcessor { get; }

    /// <summary>
    /// Builds the serializer and both XSLT transforms once. If either stylesheet resource is
    /// missing or ambiguous, the type initializer fails and no XmlInterop member can be used.
    /// </summary>
    static XmlInterop()
    {
        // Immutable types and parameterized content let the serializer build Include, MusicFile
        // and UnitWeight through their constructors. Registering the TimeSpan converter replaces
        // the default TimeSpan handling.
        Serializer = new ConfigurationContainer()
                    .EnableThreadProtection()
                    .UseAutoFormatting()
                    .UseOptimizedNamespaces()
                    .EnableImmutableTypes()
                    .EnableParameterizedContent()
                    .Type<TimeSpan>()
                    .Register<TimeSpan>()
                    .Converter()
                    .Using(new TimeSpanConverter())
                    .Create();

        var assembly = typeof(XmlInterop).Assembly;
        InputProcessor = CreateTransformerFromResource("TransformInput.xslt");
        OutputProcessor = CreateTransformerFromResource("TransformOutput.xslt");

        XslCompiledTransform CreateTransformerFromResource(string path)
        {
            // Embedded resource names carry a prefix, so they are matched by suffix, ignoring
            // case; Single throws if zero or several names match.
            var resourceId = assembly.GetManifestResourceNames().Single(x => x.EndsWith(path, StringComparison.OrdinalIgnoreCase));
            // The stylesheet is fully loaded before the stream and the reader are disposed at the
            // end of this local function.
            using var style = assembly.GetManifestResourceStream(resourceId);
            using var reader = XmlReader.Create(style);
            var transform = new XslCompiledTransform();
            transform.Load(reader);
            return transform;
        }
    }

    /// <summary>
    /// Loads bgm data from an XML file.
    /// </summary>
    /// <param name="from">The XML file from which to load the bgm data.</param>
    /// <returns>The loaded <see cref="BgmData"/> instance.</returns>
    public static BgmData Load(string from)
    {
        // Holds the full paths of files already read, compared ignoring case. The recursive
        // LoadCore calls share it, so each file is read at most once, even when includes form a
        // cycle.
        var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Single accumulator that the root file and every included file merge into.
        var bgmData = new BgmData();

        LoadCore(from);

        return bgmData;

        void LoadCore(string from)
        {
            string directory;
            XmlBgmData xmlData;
            using (var stream = File.OpenRead(from))
            {
                // FileStream.Name is the full path, so it serves both as the base directory for
                // relative include and music paths and as the key in the processed set.
                directory = Path.GetDirectoryName(stream.Name);
                if (string.IsNullOrWhiteSpace(directory))
                {
                    // Stops when no parent directory can be derived, for example for a filesystem
                    // root.
                    throw new InvalidOperationException();
                }

                // The check runs on the normalized full name, so two different relative spellings
                // of one file still load it only once.
                if (!processed.Add(stream.Name))
                {
                    // file was already processed - do not process again
                    return;
                }

                using var reader = new StreamReader(stream);
                // The input XSLT rewrites the document first, and the serializer sees the
                // transformed string rather than the raw file.
                var readerData = Transform(InputProcessor, reader);
                xmlData = Serializer.Deserialize<XmlBgmData>(readerData);
            }

            // Includes are loaded depth-first before this file's own items, so included tracks
            // come earlier in Tracks.
            if (xmlData.Includes is not null)
            {
                // Include paths resolve against this file's directory. ToList runs the Where
                // filter before any recursion, so a file that an earlier sibling pulls in is still
                // caught by the check inside LoadCore.
                xmlData.Includes
                    .Select(include => (include, fullPath: Path.GetFullPath(include.Path, directory)))
                    .Where(a => !processed.Contains(a.fullPath))
                    .Select(a => a.fullPath)
                    .ToList()
                    .ForEach(LoadCore);
            }

            if (xmlData.Items is not null)
            {
                foreach (var item in xmlData.Items)
                {
                    switch (item)
                    {
                        // Tracks are appended in encounter order, and no duplicate check is made.
                        case Track track:
                            bgmData.Tracks.Add(track);
                            break;
                        case MusicFile musicFile:
                            // Music paths are stored as absolute paths, resolved against the
                            // directory of the file that declared them.
                            var fullPath = Path.GetFullPath(musicFile.Path, directory);
                            // Add throws on a music id that repeats, even when the two entries are
                            // in different files.
                            bgmData.Musics.Add(musicFile.MusicId, fullPath);
                            break;
                        case UnitWeight weight:
                            // UnitWeights ignores case, so ids "A" and "a" in any loaded files
                            // collide and Add throws.
                            bgmData.UnitWeights.Add(weight.UnitId, weight.Weight);
                            break;
                        case FsmConfig fsmConfig:
                            // Only one FsmConfig is allowed across all loaded files. If none
                            // appears, FsmConfig stays null.
                            if (bgmData.FsmConfig is not null)
                            {
                                throw new InvalidDataException("FsmConfig can only be set once");
                            }
                            bgmData.FsmConfig = fsmConfig;
                            break;
                        default:
                            // Any other item type aborts the whole load.
                            throw new InvalidDataException($"Unknown item {item} in {nameof(XmlBgmData)}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Saves bgm data to an XML file.
    /// Track data is written to sub-directory ./tracks/[trackId].xml
    /// Unit weight data is written to ./UnitWeights.xml
    /// </summary>
    /// <param name="to">The file to which to store the bgm data.</param>
    /// <param name="bgmData">The <see cref="BgmData"/> instance.</param>
    public static void Save(string to, BgmData bgmData)
    {
        var fileInfo = new FileInfo(to);
        var directory = fileInfo.Directory;
        // Track files go into a "tracks" folder next to the target file; CreateSubdirectory also
        // succeeds when the folder already exists.
        var tracksDirectory = directory.CreateSubdirectory("tracks");
        // Every track is serialized into an (absolute path, bytes) pair before any file is
        // written.
        var includes = bgmData.Tracks
            .Select(track =>
            {
                // A track id may contain separators: the id "a/b" maps to tracks/a/b.xml, and its
                // subfolder "a" is created first.
                var path = track.Id + ".xml";
                var directory = Path.GetDirectoryName(path) ?? throw new ArgumentException("Invalid track id provided in bgmData: " + path, nameof(bgmData));
                // An id without separators gives an empty directory name, so no extra folder is
                // created.
                if (directory.Any())
                {
                    tracksDirectory.CreateSubdirectory(directory);
                }
                return (path: Path.Combine(tracksDirectory.FullName, path), data: WriteXmlBgmData(new[] { track }));
            }).ToArray();

        foreach (var include in includes)
        {
            // WriteAllBytes overwrites existing files, so track files left from earlier saves are
            // replaced only when their ids still exist.
            File.WriteAllBytes(include.path, include.data);
        }
        // Unit weights and the FSM config each go to one fixed-name file beside the root file.
        var unitWeightsFile = Path.Combine(directory.FullName, "UnitWeights.xml");

        // Each pair is rebuilt as a UnitWeight, whose constructor throws on whitespace ids. This
        // happens when WriteXmlBgmData materializes the sequence, before the file is written.
        var unitWeights = bgmData.UnitWeights.Select(kv => new UnitWeight(kv.Key, kv.Value));
        File.WriteAllBytes(unitWeightsFile, WriteXmlBgmData(unitWeights));

        var fsmConfigFile = Path.Combine(directory.FullName, "FsmConfig.xml");
        // A missing FsmConfig is written with its default values, so reloading the saved files
        // yields a config with those values.
        var fsmConfig = WriteXmlBgmData(new[] { bgmData.FsmConfig ?? new FsmConfig() });
        File.WriteAllBytes(fsmConfigFile, fsmConfig);

        // The root file holds only includes (tracks, then unit weights, then FSM config) and music
        // entries. All its paths are relative to the root's directory, and Load resolves them back
        // against that directory.
        var xmlData = new XmlBgmData
        {
            Includes = includes.Select(include => new Include(Path.GetRelativePath(directory.FullName, include.path)))
                .Append(new Include(Path.GetRelativePath(directory.FullName, unitWeightsFile)))
                .Append(new Include(Path.GetRelativePath(directory.FullName, fsmConfigFile)))
                .ToArray(),

            Items = bgmData.Musics.Select(kv => new MusicFile(kv.Key, Path.GetRelativePath(directory.FullName, kv.Value))).ToArray()
        };

        // Same pipeline as every other file: serialize, apply the output XSLT, then reformat with
        // Settings before writing.
        var xml = Serializer.Serialize(Settings, xmlData);
        using var stream = new StringReader(xml);
        var processed = Transform(OutputProcessor, stream);
        File.WriteAllBytes(fileInfo.FullName, FormatXml(processed));
    }

    /// <summary>
    /// Applies an XSLT transformation to the specified XML.
    /// </summary>
    /// <param name="xslt">The <see cref="XslCompiledTransform"/>.</param>
    /// <param name="input">The input xml.</param>
    /// <returns>The xml output as a string.</returns>
    public static string Transform(XslCompiledTransform xslt, TextReader input)
    {
        // The XSLT output is written through an XmlWriter that uses Settings, over a stream
        // encoded as UTF-8 without a byte order mark.
        using var reader = XmlReader.Create(input);
        using var stream = new MemoryStream();
        // The writers must be disposed before the stream is read, since disposal flushes their
        // buffered output. Otherwise the returned string could be cut short.
        using (var streamWriter = new StreamWriter(stream, Encoding))
        using (var writer = XmlWriter.Create(streamWriter, Settings))
        {
            xslt.Transform(reader, writer);
        }
        stream.Flush();
        // ToArray still returns the bytes after the StreamWriter has closed the MemoryStream. They
        // are decoded with the same encoding they were written in.
        return Encoding.GetString(stream.ToArray());
    }

    /// <summary>
    /// Reformats the specified xml file using the provided <see cref="XmlWriterSettings"/>.
    /// </summary>
    /// <param name="xml">The input xml.</param>
    /// <returns>The formatted xml data.</returns>
    public static byte[] FormatXml(string xml)
    {
        // Round-trips the text through XmlDocument so the final bytes follow Settings: four-space
        // indentation, one attribute per line, UTF-8 without a byte order mark.
        var document = new XmlDocument();
        document.LoadXml(xml);

        using var output = new MemoryStream();
        using (var writer = XmlWriter.Create(output, Settings))
        {
            // The writer is disposed before ToArray, so all output has reached the stream.
            document.Save(writer);
        }
        output.Flush();
        return output.ToArray();
    }

    /// <summary>
    /// Wraps any items (tracks, unit weights, a config) in a root without includes and returns the
    /// bytes of a complete, formatted file.
    /// </summary>
    private static byte[] WriteXmlBgmData(IEnumerable<object> data)
    {
        // Settings builds a new instance on each read, so this call gets its own copy.
        var settings = Settings;
        // ToArray evaluates lazy input here, so exceptions from building items surface before any
        // bytes are returned.
        var xmlBgmData = new XmlBgmData { Items = data.ToArray() };

        using var stream = new StringReader(Serializer.Serialize(settings, xmlBgmData));
        return FormatXml(Transform(OutputProcessor, stream));
    }
}
