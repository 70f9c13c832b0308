/*
 * Wraps one ImageMapLibCalc, created in the constructor, and forwards parameter, instruction,
 * address, table, flow and persistence calls to it. Enum modes are cast to int, and the
 * calculator's RunResult is turned into a bool that is true only for OK. Dispose releases the
 * calculator and clears the field. Every other member dereferences that field, so none of them may
 * be called after Dispose.
 */
using System;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Modes;
using Alsaren.DataManager.Process;
using Alsaren.ImageMapLib;

namespace Alsaren.ProcessUnits.DisplayLib;

public class ImageMapLibProxy : IDisposable
{
    /// <summary>
    /// Owned by this proxy: built in the constructor and released and nulled by Dispose.
    /// </summary>
    private ImageMapLibCalc _imgMapLibCalc;

    public ImageMapLibProxy(ImagePP imagePPRes, IDataAccessProvider dataAccessProvider)
    {
        _imgMapLibCalc = new ImageMapLibCalc(imagePPRes, dataAccessProvider);
    }

    public void Dispose()
    {
        // The null check makes a second Dispose call do nothing.
        if (_imgMapLibCalc != null)
        {
            _imgMapLibCalc.Dispose();
            _imgMapLibCalc = null;
        }
    }

    public void SetParameter(int parameter, int mode, object value, int page)
    {
        _imgMapLibCalc.SetParameter(parameter, mode, value, page);
    }

    public bool GetParameter(int parameter, int mode, out object value, int page)
    {
        // The out value comes straight from the calculator. Any RunResult other than OK gives
        // false.
        return _imgMapLibCalc.GetParameter(parameter, mode, out value, page) == ProcessMgr.RunResult.OK;
    }

    public bool SetInstruction(int parameter, int mode, int page)
    {
        return _imgMapLibCalc.SetInstruction(parameter, mode, page) == ProcessMgr.RunResult.OK;
    }

    public void SetAddress(RecordParams mode, int page, nint address)
    {
        // The three address and table setters go through SetParameter with a fixed CF_Order key.
        // The handle is boxed as the object value.
        _imgMapLibCalc.SetParameter((int)CF_Order.GAddr, (int)mode, address, page);
    }

    public void SetLoResAddress(RecordParams mode, int page, nint address)
    {
        _imgMapLibCalc.SetParameter((int)CF_Order.GAddrL, (int)mode, address, page);
    }

    public void SetVisibleTissueTable(RecordParams mode, int page, nint table)
    {
        _imgMapLibCalc.SetParameter((int)CF_Order.VisibleTisColor, (int)mode, table, page);
    }

    /// <summary>
    /// Called when mode switch occurs.
    /// </summary>
    internal void Initialize(ImagePPResource resouce, ModeRecord mode, ModeRecord flow)
    {
        // flowMode stays null when there is no flow record. Both GetModeSuffix calls then receive
        // null for the flow part.
        string flowMode = null;
        if (flow != null)
        {
            flowMode = flow.Kind().Description;
        }

        // The first suffix combines the mode description with the flow description. The second
        // comes from the flow description alone. A null mode passes a null description to
        // GetModeSuffix.
        _imgMapLibCalc.Initialize(resouce, (mode?.Kind().Description).GetModeSuffix(flowMode), flowMode.GetModeSuffix());
    }

    internal void UpdateFBTfaFlow(FBTfaFlowArg arg, IFlowValueAccessor flowValueAccessor)
    {
        _imgMapLibCalc.UpdateFBTfaFlow(arg, flowValueAccessor);
    }

    internal void UpdateFBArbPar(int apg, FBArbParArg arg, IFlowValueAccessor flowValueAccessor)
    {
        _imgMapLibCalc.UpdateFBArbPar(apg, arg, flowValueAccessor);
    }

    internal void UpdateFBFlowCodePar(int fpg, FBFlowCodeParArg arg, IFlowValueAccessor flowValueAccessor)
    {
        _imgMapLibCalc.UpdateFBFlowCodePar(fpg, arg, flowValueAccessor);
    }

    internal void UpdateTfaPersistence(RecordParams mode, double persistence, int index, double interFrameTime)
    {
        // The RecordParams mode is cast to int here, as the calculator takes an int mode.
        _imgMapLibCalc.UpdateTfaPersistence((int)mode, persistence, index, interFrameTime);
    }

    internal void CBTissueTable(double frameRate, int noiseLevel, double persistence, int page, string suffix)
    {
        _imgMapLibCalc.CBTissueTable(frameRate, noiseLevel, persistence, page, suffix);
    }

    internal void UpdateAlgTypeAndColormap(int page, ref string colormap, out string algType)
    {
        _imgMapLibCalc.UpdateAlgTypeAndColormap(page, ref colormap, out algType);
    }
}
