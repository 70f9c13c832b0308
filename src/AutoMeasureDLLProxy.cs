/*
 * Declares the native entry points for automatic ultrasound measurement and the structs that carry
 * their data across the boundary. Several libraries are bound: AutoMeasureDll.dll,
 * AIMeasureManager.dll, AIMeasureEnhanceDll.dll and AutoVtiMeasureLib.dll. Most externs bind
 * directly to a fixed DLL name. A second group is reached through managed wrappers that read the
 * platform flag set in the static constructor and forward every argument to either the Win or the
 * Other nested class. Those two classes declare identical signatures against a Windows DLL and a
 * Linux shared object. Callers pass image buffers and output buffers as raw pointers and receive
 * counts and confidence values through ref parameters.
 */
using System;
using System.Runtime.InteropServices;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.ProcessUnits.DisplayLib;

/// <summary>
/// Each public extern here is a direct binding whose library name is fixed in its attribute. Only
/// the wrapper methods further down choose a library at run time.
/// </summary>
public static class AutoMeasureDLLProxy
{
    /// <summary>
    /// Set once by the static constructor before any member of the class is first used, so every
    /// wrapper call in the process takes the same branch.
    /// </summary>
    private static bool _win;

    /// <summary>
    /// Bound straight to AutoMeasureDll.dll with no platform switch. pIntimaB, wallB and thickness
    /// are caller-owned buffers that native code writes into. length is passed alongside them so
    /// native code knows how many entries to fill, and reliabilityRate comes back by reference.
    /// </summary>
    [DllImport("AutoMeasureDll.dll")]
    public static extern int PIA_AutoMeasureIMTRealTime(nint pWholeImage, IntSize wholeImageSize, IntRect roiRange,
        int searchHeightPixel, float pixelPerMeter,
        nint pIntimaB, nint wallB, nint thickness, int length,
        ref float reliabilityRate);

    /// <summary>
    /// Real-time bilateral variant with two parallel sets of outputs, each with its own reliability
    /// value. The _A set and the _P set each have their own three buffers. Note that this entry
    /// point name differs in case and suffix from the PIA_AutoMeasureIMTbilateral wrapper below, so
    /// the two resolve to different exports.
    /// </summary>
    [DllImport("AutoMeasureDll.dll")]
    public static extern int PIA_AutoMeasureIMTBilateralRealTime(nint pWholeImage, IntSize wholeImageSize,
        IntRect roiRange, int searchHeightPixel, float pixelPerMeter, int length, nint pIntimaB_A, nint wallB_A,
        nint thickness_A, ref float reliabilityRate_A, nint pIntimaB_P, nint wallB_P, nint thickness_P,
        ref float reliabilityRate_P);

    /// <summary>
    /// Returns the same kind of per-point buffers as the IMT calls, plus a single maximum thickness
    /// and the two end points as FPoint values written back by reference.
    /// </summary>
    [DllImport("AutoMeasureDll.dll")]
    public static extern int PIA_AutoMeasureIT(nint pWholeImage, IntSize wholeImageSize, IntRect roiRange,
        float pixelPerMeter,
        nint pB11, nint pB22, nint pThickness, int length, ref float reliablityRate,
        ref float maxThickness, ref FPoint point1, ref FPoint point2);

    /// <summary>
    /// geometryPoint is marshalled as [In, Out], so entries the native side writes are copied back
    /// into the managed array. geometryCount and valuesCount travel by reference, which lets native
    /// code report how many Geometry entries and values it produced.
    /// </summary>
    [DllImport("AutoMeasureDll.dll")]
    public static extern int PIA_AutoMeasureHC(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
        CScanInfo inputScanInfo, [In, Out] Geometry[] geometryPoint, ref int geometryCount,
        nint values, ref int valuesCount, ref float reliabilityRate);

    /// <summary>
    /// inPoints is an array of user-supplied points whose length is given separately by
    /// numberOfInPoint. The two must agree, because the native side receives only the array
    /// pointer.
    /// </summary>
    [DllImport("AutoMeasureDll.dll")]
    public static extern int PIA_AutoMeasureLevatorHiatus(nint pWholeImage, IntSize wholeImageSize, IntRect roiRange,
        int channels, float pixelPerMeter, FPoint[] inPoints, int numberOfInPoint,
        [In, Out] Geometry[] geometries, ref int geometryCount);

    /// <summary>
    /// inputFrames is an array of frame pointers, one per frame, and numOfFrames gives its length.
    /// The result is written into outputFrame through colorMap, using the two threshold values.
    /// </summary>
    [DllImport("AutoMeasureDll.dll")]
    public static extern int PIA_AutoPneumothorax(nint[] inputFrames, nint outputFrame, IntSize imgSize,
        int numOfFrames, nint colorMap, double thresholdLT, double thresholdGT);

    /// <summary>
    /// Takes a stack of frames like the pneumothorax call and fills a caller-initialised
    /// PleuralLineInfo passed by reference. PleuralLineInfo.Init should run first so that its
    /// fixed-size arrays exist.
    /// </summary>
    [DllImport("AutoMeasureDll.dll")]
    public static extern int PIA_AutoPleuralLine(nint[] inputFrames, IntSize size, double imgDepth,
        double cmPerPixel, int numOfFrames, ref PleuralLineInfo pleuralLineInfo);

    /// <summary>
    /// Consumes a PleuralLineInfo, typically one produced by PIA_AutoPleuralLine, and fills a
    /// BLineInfo. Both structs travel by reference, so their inline arrays are copied in and back
    /// out.
    /// </summary>
    [DllImport("AutoMeasureDll.dll")]
    public static extern int PIA_AutoBLine(nint inputFrame, IntSize size, double imgDepth,
        ref PleuralLineInfo pleuralLineInfo, ref BLineInfo bLineInfo);

    /// <summary>
    /// updown is marked I1, so it crosses as a single byte rather than the default 4-byte BOOL.
    /// pneumothoraxLevel is a plain byte array passed without [Out].
    /// </summary>
    [DllImport("AutoMeasureDll.dll")]
    public static extern int PIA_AutoPneumothoraxMapping(nint pneumothoraxData, IntRect boundary,
        nint tissueBitmap, IntSize tissueImgSize, nint tissueBitmapMask, ref PleuralLineInfo pleuralLineInfo,
        int sensitivityThreshold, nint colormap, [MarshalAs(UnmanagedType.I1)] bool updown,
        byte[] pneumothoraxLevel, int transparency);

    /// <summary>
    /// The first argument is a handle rather than an image, so it only makes sense with a handle
    /// obtained from an earlier native call.
    /// </summary>
    [DllImport("AutoMeasureDll.dll")]
    public static extern int PIA_AutoMeasureImportFollicles(nint pHandle, float pixelPerMeter, int capability,
        [In, Out] Geometry[] geometries, ref int geometryCount, nint calcValues, ref int valuesCount);

    /// <summary>
    /// upPoint and downPoint are outputs written back by reference. The remaining points and ac are
    /// inputs only.
    /// </summary>
    [DllImport("AutoMeasureDll.dll")]
    public static extern int PIA_AutoMeasureVIT(nint pWholeImage, IntSize wholeImageSize, FPoint commanPoint,
        int ac, FPoint sampleVolumePoint, ref FPoint upPoint, ref FPoint downPoint, float pixelPerMeter);

    /// <summary>
    /// Returns an opaque handle owned by the native library. It is the pHandle argument for every
    /// PIA_do*, PIA_Modify* and PIA_done* call below, and it must be given back to
    /// PIA_releaseModuleManager exactly once.
    /// </summary>
    [DllImport("AIMeasureManager.dll")]
    public static extern nint PIA_createModuleManager();

    /// <summary>
    /// Frees the handle created by PIA_createModuleManager. The handle must not be used after this
    /// call.
    /// </summary>
    [DllImport("AIMeasureManager.dll")]
    public static extern void PIA_releaseModuleManager(nint pHandle);

    /// <summary>
    /// The two flip flags carry no MarshalAs, so they are marshalled as 4-byte Win32 BOOL values.
    /// result is a caller-owned buffer that receives native output; the MeasureResult struct below
    /// groups the output layouts declared here.
    /// </summary>
    [DllImport("AIMeasureManager.dll")]
    public static extern int PIA_doOBMeasure(nint pHandle, nint pInputImage, int nSrcWidth, int nSrcHeight,
        bool verticalFlip, bool horizontalFlip, nint result);

    [DllImport("AIMeasureManager.dll")]
    public static extern int PIA_doDDHMeasure(nint pHandle, nint pInputImage, int nSrcWidth, int nSrcHeight,
        bool verticalFlip, bool horizontalFlip, nint result);

    [DllImport("AIMeasureManager.dll")]
    public static extern int PIA_doFOLLICLEMeasure(nint pHandle, nint pInputImage, int nSrcWidth, int nSrcHeight,
        bool verticalFlip, bool horizontalFlip, nint result);

    [DllImport("AIMeasureManager.dll")]
    public static extern int PIA_doVASMeasure(nint pHandle, nint pInputImage, int nSrcWidth, int nSrcHeight,
        bool verticalFlip, bool horizontalFlip, nint result);

    /// <summary>
    /// The LEVA pair differs from the other measure calls only by the extra channels argument
    /// placed before the flip flags.
    /// </summary>
    [DllImport("AIMeasureManager.dll")]
    public static extern int PIA_doLEVAMeasure(nint pHandle, nint pInputImage, int nSrcWidth, int nSrcHeight,
        int channels, bool verticalFlip, bool horizontalFlip, nint result);

    /// <summary>
    /// Has the same signature as PIA_doLEVAMeasure and receives the same handle and result buffer.
    /// </summary>
    [DllImport("AIMeasureManager.dll")]
    public static extern int PIA_ModifyLEVAMeasure(nint pHandle, nint pInputImage, int nSrcWidth, int nSrcHeight,
        int channels, bool verticalFlip, bool horizontalFlip, nint result);

    /// <summary>
    /// The done calls take only the manager handle and return nothing. Each one pairs with the do
    /// call of the same name on that handle.
    /// </summary>
    [DllImport("AIMeasureManager.dll")]
    public static extern void PIA_doneOBMeasure(nint pHandle);

    [DllImport("AIMeasureManager.dll")]
    public static extern void PIA_doneDDHMeasure(nint pHandle);

    [DllImport("AIMeasureManager.dll")]
    public static extern void PIA_doneFOLLICLEMeasure(nint pHandle);

    [DllImport("AIMeasureManager.dll")]
    public static extern void PIA_doneVASMeasure(nint pHandle);

    [DllImport("AIMeasureManager.dll")]
    public static extern void PIA_doneLEVAMeasure(nint pHandle);

    /// <summary>
    /// Both strings use the default string marshalling of DllImport. The bool return value is
    /// marshalled as a 4-byte BOOL.
    /// </summary>
    [DllImport("AIMeasureManager.dll")]
    public static extern bool PIA_setLicensePath(string path, string aiModelType);

    /// <summary>
    /// Takes the same pair of arguments as PIA_setLicensePath but returns an int status instead of
    /// a bool.
    /// </summary>
    [DllImport("AIMeasureManager.dll")]
    public static extern int PIA_checkLicenseValidity(string path, string aiModelType);

    /// <summary>
    /// The Endo manager lives in AIMeasureEnhanceDll.dll and has its own create and release pair.
    /// Its handle is separate from the AIMeasureManager handle and should not be mixed with it.
    /// </summary>
    [DllImport("AIMeasureEnhanceDll.dll")]
    public static extern nint PIA_createEndoModuleManager();

    /// <summary>
    /// Unlike the AIMeasureManager calls, results come back in a Geometry array marshalled [In,
    /// Out], together with a count passed by reference, rather than through a raw result pointer.
    /// </summary>
    [DllImport("AIMeasureEnhanceDll.dll")]
    public static extern int PIA_doENDOMeasure(nint pHandle, nint pWholeImage, int nSrcWidth, int nSrcHeight,
        bool isVerticalFlip, bool isHorizontalFlip, [In, Out] Geometry[] geometryPoint, ref int geometryCount);

    /// <summary>
    /// Releases only handles returned by PIA_createEndoModuleManager.
    /// </summary>
    [DllImport("AIMeasureEnhanceDll.dll")]
    public static extern void PIA_releaseEndoModuleManager(nint pHandle);

    /// <summary>
    /// Returns void, so the only results are what native code writes to outWaves and to waveCount.
    /// pointsCount must match the length of inPoints.
    /// </summary>
    [DllImport("AutoVtiMeasureLib.dll")]
    public static extern void PIA_AutoVTIMeasure(Alsaren.DataTypes.DPoint[] inPoints, int pointsCount,
        nint outWaves, ref int waveCount);

    /// <summary>
    /// Uterine manager handle, separate from the Endo one even though both come from the same
    /// library.
    /// </summary>
    [DllImport("AIMeasureEnhanceDll.dll")]
    public static extern nint PIA_createUterineModuleManager();

    /// <summary>
    /// viewType is the only argument that distinguishes this call from PIA_doENDOMeasure. The
    /// Geometry array and its count work the same way.
    /// </summary>
    [DllImport("AIMeasureEnhanceDll.dll")]
    public static extern int PIA_doUterineMeasure(nint pHandle, nint pWholeImage, int nSrcWidth, int nSrcHeight,
        int viewType, bool isVerticalFlip, bool isHorizontalFlip, [In, Out] Geometry[] geometryPoint,
        ref int geometryCount);

    /// <summary>
    /// Counterpart of PIA_createUterineModuleManager and frees that handle.
    /// </summary>
    [DllImport("AIMeasureEnhanceDll.dll")]
    public static extern void PIA_releaseUterineModuleManager(nint pHandle);

    /// <summary>
    /// The runtime runs a static constructor once, before the first wrapper call or other static
    /// member access, so the OS check is not repeated per call.
    /// </summary>
    static AutoMeasureDLLProxy()
    {
        // Any result other than Windows sends every wrapper to the Other class and its .so
        // library.
        _win = ServiceManager.Os.IsWin();
    }

    /// <summary>
    /// Each wrapper from here down forwards all its arguments unchanged, ref parameters included,
    /// so values the native code writes land directly in the caller's variables. Native failures
    /// surface only through the returned int.
    /// </summary>
    public static int PIA_AutoMeasureIMT(nint pWholeImage, IntSize wholeImageSize, IntRect roiRange,
        int searchHeightPixel, float pixelPerMeter, nint pIntimaB, nint wallB, nint thickness, int length,
        ref float reliabilityRate)
    {
        // Win and Other bind the same entry point name in different libraries. The library itself
        // is loaded only when the selected branch is first called, so the unselected library never
        // has to be present.
        return _win
            ? Win.PIA_AutoMeasureIMT(pWholeImage, wholeImageSize, roiRange, searchHeightPixel, pixelPerMeter, pIntimaB,
                wallB, thickness, length, ref reliabilityRate)
            : Other.PIA_AutoMeasureIMT(pWholeImage, wholeImageSize, roiRange, searchHeightPixel, pixelPerMeter, pIntimaB,
                wallB, thickness, length, ref reliabilityRate);
    }

    /// <summary>
    /// Despite the similar name, this wrapper reaches the export PIA_AutoMeasureIMTbilateral in Win
    /// or Other, not PIA_AutoMeasureIMTBilateralRealTime. Parameter order follows the Win and Other
    /// declarations: length comes before the _A outputs.
    /// </summary>
    public static int PIA_AutoMeasureIMTbilateral(nint pWholeImage, IntSize wholeImageSize, IntRect roiRange,
        int searchHeightPixel, float pixelPerMeter, int length, nint pIntimaB_A, nint wallB_A, nint thickness_A,
        ref float reliabilityRate_A, nint pIntimaB_P, nint wallB_P, nint thickness_P, ref float reliabilityRate_P)
    {
        return _win
            ? Win.PIA_AutoMeasureIMTbilateral(pWholeImage, wholeImageSize, roiRange, searchHeightPixel, pixelPerMeter,
                length, pIntimaB_A, wallB_A, thickness_A, ref reliabilityRate_A,
                pIntimaB_P, wallB_P, thickness_P, ref reliabilityRate_P)
            : Other.PIA_AutoMeasureIMTbilateral(pWholeImage, wholeImageSize, roiRange, searchHeightPixel,
                pixelPerMeter, length, pIntimaB_A, wallB_A, thickness_A, ref reliabilityRate_A,
                pIntimaB_P, wallB_P, thickness_P, ref reliabilityRate_P);
    }

    /// <summary>
    /// Forwards to the export named PIA_AutoMeasureNT. The top-level PIA_AutoMeasureIT extern has
    /// the same parameter list but binds a different export name.
    /// </summary>
    public static int PIA_AutoMeasureNT(nint pWholeImage, IntSize wholeImageSize, IntRect roiRange, float pixelPerMeter,
        nint pB11, nint pB22, nint pThickness, int length, ref float reliablityRate, ref float maxThickness,
        ref FPoint point1, ref FPoint point2)
    {
        return _win
            ? Win.PIA_AutoMeasureNT(pWholeImage, wholeImageSize, roiRange, pixelPerMeter, pB11, pB22,
                pThickness, length, ref reliablityRate, ref maxThickness, ref point1, ref point2)
            : Other.PIA_AutoMeasureNT(pWholeImage, wholeImageSize, roiRange, pixelPerMeter, pB11, pB22,
                pThickness, length, ref reliablityRate, ref maxThickness, ref point1, ref point2);
    }

    /// <summary>
    /// BPD, OFD, FL, AC, Bladder and HL share one signature: an image, a CScanInfo, a Geometry
    /// output array with its count, a raw values buffer with its count, and a reliability value.
    /// </summary>
    public static int PIA_AutoMeasureBPD(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
        CScanInfo inputScanInfo, [In, Out] Geometry[] geometryPoint, ref int geometryCount, nint values,
        ref int valuesCount, ref float reliabilityRate)
    {
        return _win
            ? Win.PIA_AutoMeasureBPD(pWholeImage, wholeImageSize, pixelPerMeter, inputScanInfo, geometryPoint,
                ref geometryCount, values, ref valuesCount, ref reliabilityRate)
            : Other.PIA_AutoMeasureBPD(pWholeImage, wholeImageSize, pixelPerMeter, inputScanInfo, geometryPoint,
                ref geometryCount, values, ref valuesCount, ref reliabilityRate);
    }

    public static int PIA_AutoMeasureOFD(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
        CScanInfo inputScanInfo, [In, Out] Geometry[] geometryPoint, ref int geometryCount, nint values,
        ref int valuesCount, ref float reliabilityRate)
    {
        return _win
            ? Win.PIA_AutoMeasureOFD(pWholeImage, wholeImageSize, pixelPerMeter, inputScanInfo, geometryPoint,
                ref geometryCount, values, ref valuesCount, ref reliabilityRate)
            : Other.PIA_AutoMeasureOFD(pWholeImage, wholeImageSize, pixelPerMeter, inputScanInfo, geometryPoint,
                ref geometryCount, values, ref valuesCount, ref reliabilityRate);
    }

    public static int PIA_AutoMeasureFL(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
        CScanInfo inputScanInfo, [In, Out] Geometry[] geometryPoint, ref int geometryCount, nint values,
        ref int valuesCount, ref float reliabilityRate)
    {
        return _win
            ? Win.PIA_AutoMeasureFL(pWholeImage, wholeImageSize, pixelPerMeter, inputScanInfo, geometryPoint,
                ref geometryCount, values, ref valuesCount, ref reliabilityRate)
            : Other.PIA_AutoMeasureFL(pWholeImage, wholeImageSize, pixelPerMeter, inputScanInfo, geometryPoint,
                ref geometryCount, values, ref valuesCount, ref reliabilityRate);
    }

    public static int PIA_AutoMeasureAC(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
        CScanInfo inputScanInfo, [In, Out] Geometry[] geometryPoint, ref int geometryCount, nint values,
        ref int valuesCount, ref float reliabilityRate)
    {
        return _win
            ? Win.PIA_AutoMeasureAC(pWholeImage, wholeImageSize, pixelPerMeter, inputScanInfo, geometryPoint,
                ref geometryCount, values, ref valuesCount, ref reliabilityRate)
            : Other.PIA_AutoMeasureAC(pWholeImage, wholeImageSize, pixelPerMeter, inputScanInfo, geometryPoint,
                ref geometryCount, values, ref valuesCount, ref reliabilityRate);
    }

    public static int PIA_AutoMeasureBladder(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
        CScanInfo inputScanInfo, [In, Out] Geometry[] geometryPoint, ref int geometryCount, nint values,
        ref int valuesCount, ref float reliabilityRate)
    {
        return _win
            ? Win.PIA_AutoMeasureBladder(pWholeImage, wholeImageSize, pixelPerMeter, inputScanInfo, geometryPoint,
                ref geometryCount, values, ref valuesCount, ref reliabilityRate)
            : Other.PIA_AutoMeasureBladder(pWholeImage, wholeImageSize, pixelPerMeter, inputScanInfo, geometryPoint,
                ref geometryCount, values, ref valuesCount, ref reliabilityRate);
    }

    /// <summary>
    /// EF takes an input point array without a separate length and writes to the outPoints buffer.
    /// It returns the apex point and a point count by reference.
    /// </summary>
    public static int PIA_AutoMeasureEF(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
        CScanInfo inputScanInfo, FPoint[] inPoint, nint outPoints, ref FPoint apexPt, ref int count)
    {
        return _win
            ? Win.PIA_AutoMeasureEF(pWholeImage, wholeImageSize, pixelPerMeter, inputScanInfo, inPoint,
                outPoints, ref apexPt, ref count)
            : Other.PIA_AutoMeasureEF(pWholeImage, wholeImageSize, pixelPerMeter, inputScanInfo, inPoint,
                outPoints, ref apexPt, ref count);
    }

    public static int PIA_AutoMeasureHL(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
        CScanInfo inputScanInfo, [In, Out] Geometry[] geometryPoint, ref int geometryCount, nint values,
        ref int valuesCount, ref float reliabilityRate)
    {
        return _win
            ? Win.PIA_AutoMeasureHL(pWholeImage, wholeImageSize, pixelPerMeter, inputScanInfo, geometryPoint,
                ref geometryCount, values, ref valuesCount, ref reliabilityRate)
            : Other.PIA_AutoMeasureHL(pWholeImage, wholeImageSize, pixelPerMeter, inputScanInfo, geometryPoint,
                ref geometryCount, values, ref valuesCount, ref reliabilityRate);
    }

    /// <summary>
    /// Counterpart of PIA_AutoMeasureCreateDetectionFol2D. It takes the handle that call wrote and
    /// returns an int status.
    /// </summary>
    public static int PIA_AutoMeasureDeleteDetectionFol2D(nint pHandle)
    {
        return _win ? Win.PIA_AutoMeasureDeleteDetectionFol2D(pHandle) : Other.PIA_AutoMeasureDeleteDetectionFol2D(pHandle);
    }

    /// <summary>
    /// pHandle is an out parameter, so the native library allocates the detection state and hands
    /// back its address. That same value is the pHandle argument for the DoDetection, DoEdit and
    /// Delete calls.
    /// </summary>
    public static int PIA_AutoMeasureCreateDetectionFol2D(out nint pHandle, nint pWholeImage, IntSize wholeImageSize,
        CScanInfo inputScanInfo, float pixelPerMeter, IntRect roiRange)
    {
        return _win
            ? Win.PIA_AutoMeasureCreateDetectionFol2D(out pHandle, pWholeImage, wholeImageSize, inputScanInfo,
                pixelPerMeter, roiRange)
            : Other.PIA_AutoMeasureCreateDetectionFol2D(out pHandle, pWholeImage, wholeImageSize, inputScanInfo,
                pixelPerMeter, roiRange);
    }

    /// <summary>
    /// Runs on the state held by pHandle rather than on an image. The image and scan data were
    /// supplied when the handle was created.
    /// </summary>
    public static int PIA_AutoMeasureDoDetectionFol2D(nint pHandle, int level, float pixelPerMeter,
        [In, Out] Geometry[] geometryPoint, int capability, ref int geometryCount, nint values, ref int valuesCount,
        ref float reliabilityRate)
    {
        return _win
            ? Win.PIA_AutoMeasureDoDetectionFol2D(pHandle, level, pixelPerMeter, geometryPoint, capability,
                ref geometryCount, values, ref valuesCount, ref reliabilityRate)
            : Other.PIA_AutoMeasureDoDetectionFol2D(pHandle, level, pixelPerMeter, geometryPoint, capability,
                ref geometryCount, values, ref valuesCount, ref reliabilityRate);
    }

    /// <summary>
    /// Edits the detection held by pHandle using inPoint, whose length the caller passes separately
    /// as inPointsCount. Outputs arrive the same way as from DoDetectionFol2D.
    /// </summary>
    public static int PIA_AutoMeasureDoEditFol2D(nint pHandle, int editMode, float pixelPerMeter, FPoint[] inPoint,
        int inPointsCount, [In, Out] Geometry[] geometryPoint, int capability, ref int geometryCount, nint values,
        ref int valuesCount, ref float reliabilityRate)
    {
        return _win
            ? Win.PIA_AutoMeasureDoEditFol2D(pHandle, editMode, pixelPerMeter, inPoint, inPointsCount,
                geometryPoint, capability, ref geometryCount, values, ref valuesCount, ref reliabilityRate)
            : Other.PIA_AutoMeasureDoEditFol2D(pHandle, editMode, pixelPerMeter, inPoint, inPointsCount,
                geometryPoint, capability, ref geometryCount, values, ref valuesCount, ref reliabilityRate);
    }

    /// <summary>
    /// Windows bindings used by the wrappers. Every signature must stay identical to its twin in
    /// Other, because the wrappers pass the same argument list to both.
    /// </summary>
    private class Win
    {
        /// <summary>
        /// A const field is required here because DllImport needs a compile-time constant library
        /// name.
        /// </summary>
        internal const string libname = "AutoMeasureDll.dll";

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureIMT(nint pWholeImage, IntSize wholeImageSize, IntRect roiRange,
            int searchHeightPixel, float pixelPerMeter,
            nint pIntimaB, nint wallB, nint thickness, int length,
            ref float reliabilityRate);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureIMTbilateral(nint pWholeImage, IntSize wholeImageSize, IntRect roiRange,
            int searchHeightPixel, float pixelPerMeter, int length, nint pIntimaB_A, nint wallB_A, nint thickness_A,
            ref float reliabilityRate_A, nint pIntimaB_P, nint wallB_P, nint thickness_P, ref float reliabilityRate_P);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureNT(nint pWholeImage, IntSize wholeImageSize, IntRect roiRange,
            float pixelPerMeter,
            nint pB11, nint pB22, nint pThickness, int length, ref float reliablityRate,
            ref float maxThickness, ref FPoint point1, ref FPoint point2);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureBPD(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
            CScanInfo inputScanInfo, [In, Out] Geometry[] geometryPoint, ref int geometryCount,
            nint values, ref int valuesCount, ref float reliabilityRate);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureOFD(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
            CScanInfo inputScanInfo, [In, Out] Geometry[] geometryPoint, ref int geometryCount,
            nint values, ref int valuesCount, ref float reliabilityRate);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureFL(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
            CScanInfo inputScanInfo, [In, Out] Geometry[] geometryPoint, ref int geometryCount,
            nint values, ref int valuesCount, ref float reliabilityRate);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureAC(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
            CScanInfo inputScanInfo, [In, Out] Geometry[] geometryPoint, ref int geometryCount,
            nint values, ref int valuesCount, ref float reliabilityRate);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureBladder(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
            CScanInfo inputScanInfo, [In, Out] Geometry[] geometryPoint, ref int geometryCount,
            nint values, ref int valuesCount, ref float reliabilityRate);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureEF(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
            CScanInfo inputScanInfo, FPoint[] inPoint,
            nint outPoints, ref FPoint apexPt, ref int count);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureHL(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
            CScanInfo inputScanInfo, [In, Out] Geometry[] geometryPoint, ref int geometryCount,
            nint values, ref int valuesCount, ref float reliabilityRate);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureDeleteDetectionFol2D(nint pHandle);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureCreateDetectionFol2D(out nint pHandle,
            nint pWholeImage, IntSize wholeImageSize, CScanInfo inputScanInfo,
            float pixelPerMeter, IntRect roiRange);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureDoDetectionFol2D(nint pHandle, int level, float pixelPerMeter,
            [In, Out] Geometry[] geometryPoint, int capability, ref int geometryCount,
            nint values, ref int valuesCount, ref float reliabilityRate);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureDoEditFol2D(nint pHandle, int editMode, float pixelPerMeter,
            FPoint[] inPoint, int inPointsCount,
            [In, Out] Geometry[] geometryPoint, int capability, ref int geometryCount,
            nint values, ref int valuesCount, ref float reliabilityRate);
    }

    /// <summary>
    /// Non-Windows bindings, chosen when the static constructor finds a non-Windows OS.
    /// </summary>
    private class Other
    {
        /// <summary>
        /// The .so name is passed to the runtime's native library loader as written.
        /// </summary>
        internal const string libname = "libAlsaren_AutoMeasureDll_Native.so";
        /// <summary>
        /// 自动量测IMT（内膜中膜）
        /// </summary>
        /// <param name="pWholeImage">图像数据指针</param>
        /// <param name="wholeImageSize">图像尺寸</param>
        /// <param name="roiRange">感兴趣区域的尺寸</param>
        /// <param name="searchHeightPixel">测量的时候搜索的80pixel范围</param>
        /// <param name="pixelPerMeter">1米中的像素个数(cm)</param>
        /// <param name="pIntimaB">输出参数，内膜点的起始地址，该地址之后的80个点是内膜</param>
        /// <param name="wallB">输出参数，中膜的起始地址，该地址之后的80个点是中膜</param>
        /// <param name="thickness">输出参数，厚度的起始地址，该地址之后的80个点是厚度</param>
        /// <param name="length">内膜中膜的长度</param>
        /// <param name="reliabilityRate">输出参数，置信度</param>
        /// <returns></returns>
        [DllImport(libname)]
        public static extern int PIA_AutoMeasureIMT(nint pWholeImage, IntSize wholeImageSize, IntRect roiRange,
            int searchHeightPixel, float pixelPerMeter,
            nint pIntimaB, nint wallB, nint thickness, int length,
            ref float reliabilityRate);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureIMTbilateral(nint pWholeImage, IntSize wholeImageSize, IntRect roiRange,
            int searchHeightPixel, float pixelPerMeter, int length, nint pIntimaB_A, nint wallB_A, nint thickness_A,
            ref float reliabilityRate_A, nint pIntimaB_P, nint wallB_P, nint thickness_P, ref float reliabilityRate_P);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureNT(nint pWholeImage, IntSize wholeImageSize, IntRect roiRange,
            float pixelPerMeter,
            nint pB11, nint pB22, nint pThickness, int length, ref float reliablityRate,
            ref float maxThickness, ref FPoint point1, ref FPoint point2);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureBPD(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
            CScanInfo inputScanInfo, [In, Out] Geometry[] geometryPoint, ref int geometryCount,
            nint values, ref int valuesCount, ref float reliabilityRate);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureOFD(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
            CScanInfo inputScanInfo, [In, Out] Geometry[] geometryPoint, ref int geometryCount,
            nint values, ref int valuesCount, ref float reliabilityRate);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureFL(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
            CScanInfo inputScanInfo, [In, Out] Geometry[] geometryPoint, ref int geometryCount,
            nint values, ref int valuesCount, ref float reliabilityRate);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureAC(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
            CScanInfo inputScanInfo, [In, Out] Geometry[] geometryPoint, ref int geometryCount,
            nint values, ref int valuesCount, ref float reliabilityRate);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureBladder(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
            CScanInfo inputScanInfo, [In, Out] Geometry[] geometryPoint, ref int geometryCount,
            nint values, ref int valuesCount, ref float reliabilityRate);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureEF(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
            CScanInfo inputScanInfo, FPoint[] inPoint,
            nint outPoints, ref FPoint apexPt, ref int count);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureHL(nint pWholeImage, IntSize wholeImageSize, float pixelPerMeter,
            CScanInfo inputScanInfo, [In, Out] Geometry[] geometryPoint, ref int geometryCount,
            nint values, ref int valuesCount, ref float reliabilityRate);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureDeleteDetectionFol2D(nint pHandle);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureCreateDetectionFol2D(out nint pHandle,
            nint pWholeImage, IntSize wholeImageSize, CScanInfo inputScanInfo,
            float pixelPerMeter, IntRect roiRange);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureDoDetectionFol2D(nint pHandle, int level, float pixelPerMeter,
            [In, Out] Geometry[] geometryPoint, int capability, ref int geometryCount,
            nint values, ref int valuesCount, ref float reliabilityRate);

        [DllImport(libname)]
        public static extern int PIA_AutoMeasureDoEditFol2D(nint pHandle, int editMode, float pixelPerMeter,
            FPoint[] inPoint, int inPointsCount,
            [In, Out] Geometry[] geometryPoint, int capability, ref int geometryCount,
            nint values, ref int valuesCount, ref float reliabilityRate);
    }

    /// <summary>
    /// Describes one shape returned by native code as a pointer to a run of FPoint values plus a
    /// count. Its fields are an nint, an int and an int-based enum, so arrays of it can be pinned
    /// and passed to native code directly.
    /// </summary>
    public struct Geometry
    {
        /// <summary>
        /// Address of the first FPoint. The struct never allocates this memory. Whoever supplies it
        /// must keep it alive and unmoved while native code or the caller reads it.
        /// </summary>
        public nint GeometryPoint;
        public int PointCount;
        /// <summary>
        /// Stored as a 4-byte int because GeometryType is declared with int as its base type.
        /// </summary>
        public GeometryType GeometryType;

        /// <summary>
        /// Sets only the pointer and the count. GeometryType keeps whatever value it already had.
        /// </summary>
        public void Init(int count, nint start)
        {
            GeometryPoint = start;
            PointCount = count;
        }

        /// <summary>
        /// Returns the size in bytes of the point run, not the number of points.
        /// </summary>
        public long Length()
        {
            // FPoint holds two floats, so Marshal.SizeOf gives 8. With PointCount 100 the result
            // is 800 bytes.
            return Marshal.SizeOf(typeof(FPoint)) * PointCount;
        }
    }

    /// <summary>
    /// Layout passed by reference to the pleural line and B-line calls. Each array is marshalled
    /// inline at a fixed size, so the native side sees a single flat block.
    /// </summary>
    public struct PleuralLineInfo
    {
        /// <summary>
        /// Capacity shared by the four per-point index arrays. It must stay equal to the SizeConst
        /// values below and to the allocations in Init.
        /// </summary>
        private const int PleuralLinePointInitCount = 3000;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = PleuralLinePointInitCount, ArraySubType = UnmanagedType.I4)]
        public int[] colIndex;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = PleuralLinePointInitCount, ArraySubType = UnmanagedType.I4)]
        public int[] centerRowIndex;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = PleuralLinePointInitCount, ArraySubType = UnmanagedType.I4)]
        public int[] upperRowIndex;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = PleuralLinePointInitCount, ArraySubType = UnmanagedType.I4)]
        public int[] lowerRowIndex;

        /// <summary>
        /// lineCount and totalPointCount are plain ints placed after the four inline arrays. Each
        /// array takes 3000 × 4 bytes, so these ints start 48000 bytes into the struct.
        /// </summary>
        public int lineCount;
        public int totalPointCount;

        /// <summary>
        /// Holds up to 20 per-line lengths, a separate limit from the 3000-point capacity above.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20, ArraySubType = UnmanagedType.I4)]
        public int[] eachLineLength;

        public int maxThicknessInPixel;
        public int maxThicknessPosition;
        public int meanThicknessInPixel;

        /// <summary>
        /// Allocates every array at exactly its SizeConst length, so the managed arrays match the
        /// inline blocks the marshaller copies to and from native memory. It needs to run before
        /// the struct is first passed by reference.
        /// </summary>
        public void Init()
        {
            colIndex = new int[PleuralLinePointInitCount];
            centerRowIndex = new int[PleuralLinePointInitCount];
            upperRowIndex = new int[PleuralLinePointInitCount];
            lowerRowIndex = new int[PleuralLinePointInitCount];
            eachLineLength = new int[20];
        }
    }

    /// <summary>
    /// Output of PIA_AutoBLine. Index and width arrays hold 100 entries each and the peak arrays
    /// hold 50 doubles each. Unlike PleuralLineInfo, it has no Init helper in this file.
    /// </summary>
    public struct BLineInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100, ArraySubType = UnmanagedType.I4)]
        public int[] centerIndex;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100, ArraySubType = UnmanagedType.I4)]
        public int[] leftIndex;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100, ArraySubType = UnmanagedType.I4)]
        public int[] rightIndex;

        /// <summary>
        /// bLineCount sits between the three index arrays and bLineWidth. Field order must match
        /// the native layout exactly, because the marshaller copies fields sequentially.
        /// </summary>
        public int bLineCount;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100, ArraySubType = UnmanagedType.I4)]
        public int[] bLineWidth;

        public double area;

        /// <summary>
        /// Declared with ArraySubType R8, so the 50 entries are copied as 8-byte doubles.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 50, ArraySubType = UnmanagedType.R8)]
        public double[] areaPeaks;

        public double meanArea;
        public double maxArea;
        public double minArea;
        public double stdArea;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 50, ArraySubType = UnmanagedType.R8)]
        public double[] distPeaks;

        public double meanDist;
        public double maxDist;
        public double minDist;
        public double stdDist;
        public double meanPeakV;
        public double maxPeakV;
        public double minPeakV;
        public double stdPeakV;
    }

    /// <summary>
    /// Scan geometry handed by value to the OB, bladder, EF and follicle detection calls. Doubles
    /// and ints are laid out sequentially, with default alignment padding around the two ints.
    /// </summary>
    public struct CScanInfo
    {
        public double depth;
        public double angle;
        public double ROC;
        public int xStartScreen;
        public int yStartScreen;
        public double roi_width;
        public double roi_beamPosition;
        public double roi_depthStart;
        public double roi_depthEnd;

        /// <summary>
        /// MarshalAs I1 makes each flag a single byte. Without it the default bool marshalling
        /// would use 4 bytes and shift the native layout.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool upDown;

        [MarshalAs(UnmanagedType.I1)]
        public bool leftRight;
    }

    /// <summary>
    /// Output layout for DDH results, laid out flat: a byte flag, then integer pixel coordinates
    /// and float values in native field order.
    /// </summary>
    public struct DDHOutParameters
    {
        /// <summary>
        /// With default sequential layout, three padding bytes follow this byte, so nIliumX starts
        /// at offset 4.
        /// </summary>
        public byte Standard;
        public int nIliumX;
        public int nIliumY;
        public int nVertexX;
        public int nVertexY;
        public int nAcetabulumX;
        public int nAcetabulumY;
        public int nGlenoidallabrumX;
        public int nGlenoidallabrumY;
        public float Alpha;
        public float Beta;
        public int nBaselineStartX;
        public int nBaselineStartY;
        public int nBaselineEndX;
        public int nBaselineEndY;
        public float nFHC_D;
        public float nFHC_d;
        public float nFHC;
        public float nPFD;
        public int nCaputFemorisOuterlineStartX;
        public int nCaputFemorisOuterlineStartY;
        public int nCaputFemorisOuterlineEndX;
        public int nCaputFemorisOuterlineEndY;
        public int nCaputFemorisInnerlineStartX;
        public int nCaputFemorisInnerlineStartY;
        public int nCaputFemorisInnerlineEndX;
        public int nCaputFemorisInnerlineEndY;
        public int nPubiclineStartX;
        public int nPubiclineStartY;
        public int nPubiclineEndX;
        public int nPubiclineEndY;
    }

    /// <summary>
    /// The explicit int base type keeps each value 4 bytes wide inside Geometry. The values are
    /// numbered implicitly from 0, so Circle is 3.
    /// </summary>
    public enum GeometryType : int
    {
        Trace = 0,
        Ellipse,
        StraightLine,
        Circle
    }

    /// <summary>
    /// Two 4-byte floats, 8 bytes in total. That 8 is the per-point size used by Geometry.Length.
    /// </summary>
    public struct FPoint
    {
        public float X;
        public float Y;
    }

    //卵泡输出参数
    public struct FollicleOutParams
    {
        /// <summary>
        /// The two counts come before the fixed arrays. Each array keeps its full size whatever the
        /// counts are.
        /// </summary>
        public int nOvaryNum;
        public int nFollicleNum;

        /// <summary>
        /// Each entry embeds two 1024-int edge arrays inline, so the 16 entries alone take more
        /// than 130 KB of the marshalled struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.Struct)]
        public SINGLE_FOLLICLE_PARAMS[] sFollicle; //16个卵泡的附加参数(卵泡边缘坐标、直线1坐标、直线2坐标，以及几个结果值)

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType = UnmanagedType.Struct)]
        public SINGLE_OVARY_PARAMS[] sOvary; //2个卵巢的附加参数(卵泡边缘坐标，卵泡数量，直线1坐标，直线2坐标，以及几个结果值)
    }

    //单个卵泡附加参数数据结构
    public struct SINGLE_FOLLICLE_PARAMS
    {
        /// <summary>
        /// Edge coordinates are split into parallel X and Y arrays of 1024 ints each. nEdgePtsNum
        /// follows them.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024, ArraySubType = UnmanagedType.I4)]
        public int[] vecEdgePtsX;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024, ArraySubType = UnmanagedType.I4)]
        public int[] vecEdgePtsY;

        public int nEdgePtsNum;

        public int ptD1StartX;
        public int ptD1StartY;
        public int ptD1EndX;
        public int ptD1EndY;
        public int ptD2StartX;
        public int ptD2StartY;
        public int ptD2EndX;
        public int ptD2EndY;

        public double FOLLICLE_PERI;
        public double FOLLICLE_AREA;
        public double FOLLICLE_CIRCLE;
    }

    //单个卵巢附加参数数据结构
    public struct SINGLE_OVARY_PARAMS
    {
        /// <summary>
        /// Same shape as the follicle edge arrays but twice as long, 2048 entries each.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2048, ArraySubType = UnmanagedType.I4)]
        public int[] vecEdgePtsX;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2048, ArraySubType = UnmanagedType.I4)]
        public int[] vecEdgePtsY;

        public int nEdgePtsNum;
        public int nFollicleNumInOvary;

        public int ptD1StartX;
        public int ptD1StartY;
        public int ptD1EndX;
        public int ptD1EndY;
        public int ptD2StartX;
        public int ptD2StartY;
        public int ptD2EndX;

        public int ptD2EndY;

        //卵巢（除去卵泡区域）
        public double OVARY_PERI;
        public double OVARY_AREA;
        public double OVARY_CIRCLE;
    }

    //图像参数
    public struct LEVAImageParameters
    {
        public float AP;
        public float LR;
        public float area;
        public float circum;
        public float L_LUG;
        public float R_LUG;
        public int LHcontourSize;

        /// <summary>
        /// Contour capacity is fixed at 300 Points inline, whatever LHcontourSize holds. With Point
        /// at 4 bytes, the array occupies 1200 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 300, ArraySubType = UnmanagedType.Struct)]
        public Point[] LHcontour;
    }

    //解剖结构
    public struct LEVAImageAnatomys
    {
        /// <summary>
        /// Each anatomy point is a 4-byte Point with 16-bit unsigned coordinates, laid out one
        /// after another.
        /// </summary>
        public Point S;
        public Point U;
        public Point PR;
        public Point LL;
        public Point RL;
        public Point S_RL1;
        public Point RL_PR1;
        public Point RL_PR2;
        public Point PR_LL1;
        public Point PR_LL2;
        public Point LL_S1;
    }

    //最终输出的结构体
    public struct LEVAOutParameters
    {
        public LEVAImageParameters imageParams;
        public LEVAImageAnatomys anatomys;
    }

    //vas测量参数
    public struct VASImageParameters
    {
        public float BSD;
        public float UTA;
        public float RA;
        public float DB;
    }

    /// <summary>
    /// 点位
    /// </summary>
    public struct Point
    {
        /// <summary>
        /// Coordinates are ushort, so each one ranges from 0 to 65535 and cannot hold negative
        /// values.
        /// </summary>
        public ushort x;
        public ushort y;
    }

    //image解剖结构
    public struct VASImageAnatomys
    {
        public Point S;
        public Point U;
        public Point E;
        public Point R;
        public Point V;
        public Point RefP;
        public Point DBFoot;
        public Point BSDFoot;
    }

    //vas输出参数
    public struct VASOutParameters
    {
        /// <summary>
        /// size is an int placed before the anatomy block. The two nested structs follow inline,
        /// without pointers.
        /// </summary>
        public int size;
        public VASImageAnatomys AnatomyList;
        public VASImageParameters ParameterList;
    }

    /// <summary>
    /// [测量输出结果结构体]
    /// </summary>
    public struct MeasureResult
    {
        /// <summary>
        /// Groups the five result layouts inline, one after another. Because of the follicle and
        /// ovary edge arrays, Marshal.SizeOf of this struct comes to more than 160 KB.
        /// </summary>
        public OBOutParameters OBParameters;
        public DDHOutParameters DDHParameters;
        public FollicleOutParams FollicleParameters;
        public VASOutParameters VASParameters;
        public LEVAOutParameters LEVAParameters;
    };

    /// <summary>
    /// [ob系列测量类型枚举量]
    /// </summary>
    public enum OBParaType : int
    {
        /// <summary>
        /// Int-based enum, so it fills 4 bytes at the start of OBOutParameters.
        /// </summary>
        Other = 0,
        AC = 1,
        FLHL = 2,
        HC = 3
    }

    //OB_AC 输出参数
    public struct OB_AC_OutParameters
    {
        public float fACEllipseCenterX;
        public float fACEllipseCenterY;
        public float fACEllipseMinorAxis;
        public float fACEllipseMacroAxis;
        public float fACAngle;
    }

    //OB_FL 输出参数
    public struct OB_FL_OutParameters
    {
        public int nFLLineStartX;
        public int nFLLineStartY;
        public int nFLLineEndX;
        public int nFLLineEndY;
    }

    //OB_HC_BPD_OFD 输出参数
    public struct OB_HC_BPD_OFD_OutParameters
    {
        //HC
        public float fHCEllipseCenterX;
        public float fHCEllipseCenterY;
        public float fHCEllipseMinorAxis;
        public float fHCEllipseMacroAxis;
        public float fHCAngle;

        //BPD
        public int nBPDLineStartX;
        public int nBPDLineStartY;
        public int nBPDLineEndX;
        public int nBPDLineEndY;

        //OFD
        public int nOFDLineStartX;
        public int nOFDLineStartY;
        public int nOFDLineEndX;
        public int nOFDLineEndY;
    }

    /// <summary>
    /// [ob自动量测输出结构体]
    /// </summary>
    public struct OBOutParameters
    {
        /// <summary>
        /// TypeId comes first. All three OB result blocks follow inline whatever TypeId holds, so
        /// the struct size does not depend on it.
        /// </summary>
        public OBParaType TypeId;
        public OB_HC_BPD_OFD_OutParameters OB_HC_BPD_OFD_OutParameters;
        public OB_FL_OutParameters OB_FL_OutParameters;
        public OB_AC_OutParameters OB_AC_OutParameters;
    }

    /// <summary>
    /// Carries parallel X and Y edge arrays with a point count, like the edge fields of the
    /// follicle and ovary structs.
    /// </summary>
    public struct Single_Edge_Parms
    {
        /// <summary>
        /// These arrays have no MarshalAs attribute, so unlike the arrays in SINGLE_FOLLICLE_PARAMS
        /// they carry no fixed inline size.
        /// </summary>
        public int[] vecEdgePtsX;
        public int[] vecEdgePtsY;
        public int nEdgePtsNum;
    }
}
