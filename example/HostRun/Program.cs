// The start: does the host's part for one process unit, or for the look-up tables, and no more.
// HostRun <unit name | lut> <parameters file> <input file> <output file>
//   parameters file: "RecordParams name = value" or a resource "Group/Name = value", one a line
//   ('#' starts a comment; "1, 2, 3" is a list of integers, "0.5, 1.0" of decimals, "\"a\", \"b\""
//   of strings, a mixed list an object[]; "1.5f" is a float; a quoted value a string; "{out}"
//   in a line stands for the output file's path)
//   host steps: "<when>: name = value" sets it on the unit, "<when>: Step [name] [= value]" does a
//   step, Step one of RunMode, ScannerCtrl, Link, LinkOptions, GetParam, CalcParameter, Update
//   (answers go to standard error); <when> is "link" (before Initialize), "start" (after it),
//   "after N" (after frame N) or "end" (after the last frame)
//   input file: one or more binary PGM (P5) images, each a frame of 8-bit samples
//   output: the output frame raw (<output file>) and as PGM (<output file>.pgm), and one summary line
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.ImageBuffer;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.Collections;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.ProcessUnits.DisplayLib;

internal static class Program
{
    private const double FrameInterval = 0.04;

    private static int Main(string[] args)
    {
        if (args.Length != 4)
        {
            Console.Error.WriteLine("usage: HostRun <unit name | lut> <parameters file> <input file> <output file>");
            return 2;
        }
        OutputPath = args[3];
        var parameters = ReadParameters(args[1]);
        var record = new LiveRecord { ImagePP = new ImagePP() };
        foreach (var (name, value) in parameters)
            record.SetParameter(name, value);

        if (args[0] == "lut")
            return WriteTables(record, parameters, args[3]);

        HostServices.Register();
        IProcessUnit unit;
        try
        {
            unit = ProcessModuleFactory.Instance.CreateModule(args[0], record);
        }
        catch (Exception e) when (e is NotSupportedException || e is InvalidOperationException)
        {
            Console.Error.WriteLine("HostRun: {0}", e.Message);
            return 2;
        }
        var profile = Profiles.Of(args[0]);
        // The host feeds a unit live where its profile says so, or where HostRun/Live asks for it.
        bool live = ResourceManager.GetValue("HostRun", "Live", profile.Live);
        ModeRecord mode = live ? new LiveModeRecord(profile.Kind) : new ModeRecord(profile.Kind);
        record.ModeRecords.Add(mode);
        mode.RenderRecord.ReferenceModes.Add(mode);
        mode.RenderRecord.Record = record;
        foreach (var (name, value) in parameters)
            mode.SetParameter(name, value);
        profile.Prepare?.Invoke(record, mode);
        var images = ReadFrames(args[2]);
        unit.SetLinkParam(ProcessorCmdEnum.ConnectedRecord, record);
        var renderManager = new RenderManager();
        if (unit is Visualizer)
            LinkDisplay(unit, mode, renderManager, new IntRect(0, 0, images[0].Width, images[0].Height));
        else
        {
            unit.SetLinkParam(ProcessorCmdEnum.InputItem, mode);
            unit.SetLinkParam(ProcessorCmdEnum.ProcessLevel, (byte)1);
            unit.SetLinkParam(ProcessorCmdEnum.FrameProcessing, live);
        }
        profile.Link?.Invoke(unit, mode);
        if (profile.RunMode.HasValue)
            unit.SetRunMode(profile.RunMode.Value);
        Frame output = null;
        byte[] outputBytes = null;
        // The output is copied when it comes: a later step may release the frame.
        void Keep(Frame frame)
        {
            if (frame == null) return;
            output = frame;
            outputBytes = frame.ToArray();
        }
        void RunSteps(int when)
        {
            foreach (var (_, step, name, value) in Steps.Where(p => p.When == when))
                Keep(DoStep(unit, mode, step, name, value));
        }
        RunSteps(LinkStep);
        if (!unit.Initialize())
            Console.Error.WriteLine("{0}: Initialize reported failure", args[0]);
        foreach (var (name, value) in parameters)
            unit.SetParam(mode, name, value);
        Profiles.StartOf(args[0])?.Invoke(unit, mode);
        RunSteps(StartStep);

        for (int i = 0; i < images.Count; i++)
        {
            double time = (i + 1) * FrameInterval;
            Profiles.BeforeUpdateOf(args[0])?.Invoke(mode, time);
            // A 3D acquisition's images hold its planes one below the other.
            int planes = Math.Max(1, mode.GetParameter(RecordParams.ThreeDImageCount, 1));
            var grid = new IVector3D(images[i].Width, images[i].Height / planes, planes);
            if (live)
            {
                var frame = mode.RawInput.GetFrameBuffer().AllocateFrame(new TimeStamp(time), grid,
                    mode.RawInput.SampleSizeFromType(profile.SampleType), profile.SampleType);
                Marshal.Copy(images[i].Samples, 0, frame.FrameAddress(), images[i].Samples.Length);
                TagDataId(frame, mode, i);
                var list = new NotificationList<Frame> { frame };
                var message = new DataManageMessage(UpdateIdEnum.CineFrameReady, mode, list);
                ((LiveModeRecord)mode).RaiseRealtimeProcessing(message);
                Keep(((IList<Frame>)message.Value).LastOrDefault());
            }
            else
            {
                Frame PutRaw()
                {
                    var raw = mode.RawInput.CreateFrame(new TimeStamp(time), grid, mode.RawInput.GetParameter(RecordParams.SampleType, profile.SampleType));
                    Marshal.Copy(images[i].Samples, 0, raw.FrameAddress(), images[i].Samples.Length);
                    TagDataId(raw, mode, i);
                    return raw;
                }
                var frame = PutRaw();
                // The unit's profile may make its frames of the image (a second record's, a host filter's).
                frame = Profiles.FrameOf(args[0])?.Invoke(mode, frame) ?? frame;
                // No filter runs between the raw input and the processing output here: a display
                // that draws the processing output is given the raw frame there.
                if (unit is Visualizer)
                    mode.ProcessingOutput.Add(frame);
                Keep(unit.Update(time) ?? (unit is Visualizer ? null : mode.ProcessingOutput.Frames.LastOrDefault()));
                // The host's cine keeps its raw frames: one the unit released after use (at a
                // process level above 1) is there again for the frames and steps after it.
                if (frame.IsDisposed)
                    PutRaw();
            }
            RunSteps(i + 1);
        }
        RunSteps(EndStep);
        Profiles.FinishOf(args[0])?.Invoke(unit, mode, args[3]);

        // The bitmap the render manager was last given for the unit (EFOV's panorama), else its own.
        var bitmap = renderManager.Bitmaps.GetValueOrDefault(unit) ?? BitmapInfo.Of(unit);
        if (output != null)
        {
            var bytes = outputBytes;
            File.WriteAllBytes(args[3], bytes);
            if (output.SampleSize == 1)
                WritePgm(args[3] + ".pgm", output.GridSize.X, output.GridSize.Y, bytes);
            Console.WriteLine("{0}: {1} frames in, output frame {2} x {3} {4} at {5}, mean {6:F2}", args[0], images.Count,
                output.GridSize.X, output.GridSize.Y, output.SampleType, (double)output.FrameTime, bytes.Average(b => b));
        }
        else if (bitmap != null && bitmap.PixelWidth > 0)
        {
            Console.WriteLine("{0}: {1} frames in, rendered {2} x {3}, mean gray {4:F2}", args[0], images.Count,
                bitmap.PixelWidth, bitmap.PixelHeight, WriteBitmap(bitmap, args[3]));
        }
        else
        {
            File.WriteAllBytes(args[3], Array.Empty<byte>());
            Console.WriteLine("{0}: {1} frames in, no output frame", args[0], images.Count);
        }
        return 0;
    }

    /// <summary>A display's links after its record: its mode record, a new render cache, the render manager and the view port.</summary>
    private static void LinkDisplay(IProcessUnit unit, ModeRecord mode, RenderManager renderManager, IntRect viewPort)
    {
        var cache = new RenderCache();
        mode.RenderRecord.RenderCaches.Add(cache);
        unit.SetLinkParam(ProcessorCmdEnum.ConnInputItem, mode);
        unit.SetLinkParam(ProcessorCmdEnum.ConnOutputItem, cache);
        unit.SetLinkParam(ProcessorCmdEnum.RenderManager, renderManager);
        unit.SetViewPort(viewPort);
    }

    /// <summary>
    /// A second display made by the factory on a record (the stored one, say), linked as the first:
    /// its mode record, a render cache, the render manager and the view port.
    /// </summary>
    internal static IProcessUnit OpenDisplay(string name, Record record, ModeRecord mode, RenderManager renderManager, IntRect viewPort)
    {
        var unit = ProcessModuleFactory.Instance.CreateModule(name, record);
        unit.SetLinkParam(ProcessorCmdEnum.ConnectedRecord, record);
        LinkDisplay(unit, mode, renderManager, viewPort);
        Profiles.Of(name).Link?.Invoke(unit, mode);
        return unit;
    }

    /// <summary>
    /// The data id of the acquisition the frame comes from: a mode of several acquisitions (the
    /// steered frames of compounding) takes them in turn, in the order of its input ids.
    /// </summary>
    private static void TagDataId(Frame frame, ModeRecord mode, int index)
    {
        var ids = mode.GetTotalInputIds();
        if (ids.Count > 0)
            frame.DataId = ids[index % ids.Count];
    }

    /// <summary>The look-up tables for the record's parameters, each written as its bytes.</summary>
    private static int WriteTables(Record record, List<(RecordParams, object)> parameters, string outputFile)
    {
        var tissue = new ModeRecord(ModeType.BMode);
        var flow = new ModeRecord(ModeType.Flow2D);
        record.ModeRecords.Add(tissue);
        record.ModeRecords.Add(flow);
        foreach (var (name, value) in parameters)
        {
            tissue.SetParameter(name, value);
            flow.SetParameter(name, value);
        }
        var lut = ProcessModuleFactory.Instance.CreateImagelutProxy(record.ImagePP);
        lut.SetModeRecord(tissue);
        lut.SetFlowModeRecord(flow);
        lut.Enabled = CDE_DataType.All;
        lut.Initialize();
        // The host hands the record's parameters to the tables as the commands of the same names.
        foreach (var (name, value) in parameters)
        {
            var command = ImagelutProxy.RecordToEwCommand(name);
            if (command != CodeCommandEnum.CODE_INVALID)
                lut.SetParameterId(command, value, CDE_DataType.All);
        }
        using var output = File.Create(outputFile);
        var summary = new StringBuilder();
        foreach (var table in new[] { CodeTableEnum.TISSUE, CodeTableEnum.PROCESSED_TISSUE, CodeTableEnum.FLOW })
        {
            if (!lut.GetTable(table, out ColorTable colorTable) || colorTable == null)
                continue;
            var bytes = new byte[colorTable.Length];
            colorTable.CopyTo(bytes, bytes.Length);
            output.Write(bytes);
            summary.AppendFormat(" {0} {1} bytes;", table, bytes.Length);
        }
        Console.WriteLine("lut:{0}", summary.ToString().TrimEnd(';'));
        return 0;
    }

    private const int LinkStep = -1, StartStep = 0, EndStep = int.MaxValue;

    /// <summary>The host's steps, by when they are done (after a frame: its number from 1), in the file's order.</summary>
    private static readonly List<(int When, string Step, string Name, object Value)> Steps = new List<(int, string, string, object)>();

    private static readonly string[] StepNames = { "RunMode", "ScannerCtrl", "Link", "LinkOptions", "GetParam", "CalcParameter", "Update" };

    /// <summary>One host step on the unit; the frame it gives back, if any.</summary>
    private static Frame DoStep(IProcessUnit unit, ModeRecord mode, string step, string name, object value)
    {
        switch (step)
        {
            case "RunMode":
                unit.SetRunMode(Enum.Parse<RunModeEnum>(name));
                return null;
            case "ScannerCtrl":
                unit.SetScannerCtrl(Enum.Parse<UpdateIdEnum>(name));
                return null;
            case "Link":
                unit.SetLinkParam(Enum.Parse<ProcessorCmdEnum>(name), value);
                return null;
            case "LinkOptions":
                unit.SetLinkOptions(((value as Array) ?? new[] { value }).Cast<object>()
                    .Select(o => Enum.Parse<ProcessUnitOptions>(o.ToString())).ToList());
                return null;
            case "GetParam":
                var result = unit.GetParam(mode, Enum.Parse<RecordParams>(name), out var answer);
                Console.Error.WriteLine("GetParam {0} ({1}): {2}", name, result, Show(answer));
                return null;
            case "CalcParameter":
                object returned = null;
                var run = unit.CalcParameter(mode, Enum.Parse<RecordParams>(name), value, ref returned);
                Console.Error.WriteLine("CalcParameter {0} ({1}): {2}", name, run, Show(returned));
                return null;
            case "Update":
                return unit.Update(double.Parse(name, CultureInfo.InvariantCulture));
            default:
                Console.Error.WriteLine("SetParam {0}: {1}", name, unit.SetParam(mode, Enum.Parse<RecordParams>(name), value));
                return null;
        }
    }

    /// <summary>A value as text: the items of a list, one after another.</summary>
    private static string Show(object value) => value switch
    {
        null => "none",
        string text => text,
        System.Collections.IEnumerable items => "[" + string.Join(" ", items.Cast<object>().Select(Show)) + "]",
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    /// <summary>A value of the parameters file: a number, a float ("1.5f"), a flag, a string, or a list of them.</summary>
    private static object ParseValue(string text)
    {
        var items = text.Split(',').Select(t => t.Trim()).ToArray();
        if (items.Length > 1)
        {
            var values = items.Select(ParseValue).ToArray();
            if (values.All(v => v is int)) return values.Cast<int>().ToArray();
            if (values.All(v => v is int || v is double)) return values.Select(Convert.ToDouble).ToArray();
            if (values.All(v => v is string)) return values.Cast<string>().ToArray();
            return values;
        }
        if (text.Length > 1 && text[0] == '"' && text[^1] == '"') return text[1..^1];
        if (text.EndsWith('f') && float.TryParse(text[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return f;
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i
            : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d
            : bool.TryParse(text, out bool b) ? b : text;
    }

    /// <summary>The output file's path, which "{out}" in a parameters line stands for.</summary>
    private static string OutputPath = string.Empty;

    private static List<(RecordParams, object)> ReadParameters(string path)
    {
        var result = new List<(RecordParams, object)>();
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Split('#')[0].Replace("{out}", OutputPath).Trim();
            if (line.Length == 0) continue;
            int? when = null;
            var at = line.Split(':', 2);
            if (at.Length == 2 && !at[0].Contains('='))
            {
                var key = at[0].Trim();
                when = key == "link" ? LinkStep : key == "start" ? StartStep : key == "end" ? EndStep
                    : int.Parse(key.Substring("after ".Length), CultureInfo.InvariantCulture);
                line = at[1].Trim();
            }
            var parts = line.Split('=', 2);
            object value = parts.Length == 2 ? ParseValue(parts[1].Trim()) : null;
            var words = parts[0].Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            // "Group/Name = value" is a value of the host's configuration (its resources).
            var group = parts[0].Split('/', 2);
            if (group.Length == 2)
                ResourceManager.SetValue(group[0].Trim(), group[1].Trim(), value);
            else if (when.HasValue && StepNames.Contains(words[0]))
                Steps.Add((when.Value, words[0], words.Length > 1 ? words[1].Trim() : null, value));
            else if (when.HasValue)
                Steps.Add((when.Value, "SetParam", parts[0].Trim(), value));
            else
                result.Add((Enum.Parse<RecordParams>(parts[0].Trim()), value));
        }
        return result;
    }

    private sealed record Image(int Width, int Height, byte[] Samples);

    /// <summary>The binary PGM images of the file, one after another.</summary>
    private static List<Image> ReadFrames(string path)
    {
        var data = File.ReadAllBytes(path);
        var images = new List<Image>();
        int pos = 0;
        string Token()
        {
            while (pos < data.Length && (char.IsWhiteSpace((char)data[pos]) || data[pos] == '#'))
            {
                if (data[pos] == '#') while (pos < data.Length && data[pos] != '\n') pos++;
                else pos++;
            }
            int start = pos;
            while (pos < data.Length && !char.IsWhiteSpace((char)data[pos])) pos++;
            return Encoding.ASCII.GetString(data, start, pos - start);
        }
        while (Token() == "P5")
        {
            int width = int.Parse(Token()), height = int.Parse(Token());
            Token();
            pos++;
            images.Add(new Image(width, height, data.AsSpan(pos, width * height).ToArray()));
            pos += width * height;
        }
        if (images.Count == 0)
            throw new InvalidDataException(path + " holds no binary PGM image");
        return images;
    }

    /// <summary>The bitmap's BGRA pixels written raw to the path and their gray as PGM beside it; the mean gray.</summary>
    internal static double WriteBitmap(BitmapInfo bitmap, string path)
    {
        var pixels = new byte[bitmap.Stride * bitmap.PixelHeight];
        Marshal.Copy(bitmap.BackBuffer.Start, pixels, 0, pixels.Length);
        File.WriteAllBytes(path, pixels);
        // The gray of each BGRA pixel, as an image.
        var gray = Enumerable.Range(0, bitmap.PixelWidth * bitmap.PixelHeight)
            .Select(p => (byte)((pixels[p * 4] + pixels[p * 4 + 1] + pixels[p * 4 + 2]) / 3)).ToArray();
        WritePgm(path + ".pgm", bitmap.PixelWidth, bitmap.PixelHeight, gray);
        return gray.Average(b => b);
    }

    private static void WritePgm(string path, int width, int height, byte[] samples)
    {
        using var file = File.Create(path);
        file.Write(Encoding.ASCII.GetBytes($"P5\n{width} {height}\n255\n"));
        file.Write(samples, 0, Math.Min(samples.Length, width * height));
    }
}
