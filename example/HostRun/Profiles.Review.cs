using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataManager;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Records;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;

internal static partial class Profiles
{
    /// <summary>What a saved panorama is stored with: parameters of the record, then of its render record.</summary>
    private static readonly RecordParams[] SavedPanorama = { RecordParams.CURRENT_EFOV_IMAGE_RAW_DATA, RecordParams.CURRENT_EFOV_IMAGE_CONFIGURATION_MARK };
    private static readonly RecordParams[] SavedPanoramaView = { RecordParams.CURRENT_ZOOM_ON, RecordParams.CURRENT_EFOV_ROTATE_ANGLE,
        RecordParams.CURRENT_EFOV_TRANSLATE_MOVE, RecordParams.CURRENT_EFOV_SCREEN_ZOOM_FACTOR, RecordParams.CURRENT_EFOV_ZOOM_RAW_DATA };

    /// <summary>
    /// After the file save (the parameters file's FileStart step) the host keeps the record as
    /// stored (the panorama and its view, the linear probe, the last frame), opens a second 2D
    /// display on it and sends it the EFOV settings of HostRun/ReviewStored (review); the second
    /// display's bitmap goes to [output file].review and .review.pgm.
    /// </summary>
    private static void ReviewStored(ModeRecord mode, string output)
    {
        var settings = ResourceManager.GetValue<int[]>("HostRun", "ReviewStored", null);
        if (settings == null)
            return;
        var stored = new Record { ImagePP = mode.Record.ImagePP };
        var storedMode = new ModeRecord(mode.Kind());
        stored.ModeRecords.Add(storedMode);
        storedMode.RenderRecord.ReferenceModes.Add(storedMode);
        storedMode.RenderRecord.Record = stored;
        foreach (var name in SavedPanorama)
            if (mode.Record.TryGetParameter(name, out object value))
                stored.SetParameter(name, value);
        foreach (var name in SavedPanoramaView)
            if (mode.RenderRecord.TryGetParameter(name, out object value))
                storedMode.RenderRecord.SetParameter(name, value);
        storedMode.SetParameter(RecordParams.IS_LINEAR_PROBE, mode.GetParameter(RecordParams.IS_LINEAR_PROBE, false));
        Displays["TFModeDisp"].Prepare(stored, storedMode);
        var last = mode.ProcessingOutput.Frames.Last();
        var frame = storedMode.RawInput.CreateFrame(last.FrameTime, last.GridSize, last.SampleType);
        frame.CopyFrameData(last);
        storedMode.ProcessingOutput.Add(frame);

        var manager = new RenderManager();
        var review = Program.OpenDisplay("TFModeDisp", stored, storedMode, manager, new IntRect(0, 0, last.GridSize.X, last.GridSize.Y));
        review.Initialize();
        review.SetParam(storedMode, RecordParams.EFOV_REVIEW_TSMAXVALUES_SETTINGS, settings);
        review.Update((double)last.FrameTime);
        var bitmap = manager.Bitmaps.GetValueOrDefault(review) ?? BitmapInfo.Of(review);
        Console.Error.WriteLine("review of the stored record: rendered {0} x {1}, mean gray {2:F2}", bitmap.PixelWidth, bitmap.PixelHeight,
            Program.WriteBitmap(bitmap, output + ".review"));
    }
}
