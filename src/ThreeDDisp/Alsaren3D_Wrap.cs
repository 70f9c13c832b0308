namespace Alsaren.ProcessUnits.DisplayLib.ThreeDDisp
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using Alsaren.DataManager.Infrastructure;
    using Alsaren.DataTypes;
    using Alsaren.Infrastructure;
    using Alsaren.Infrastructure.Api;
    using Alsaren.Infrastructure.DataTypes;
    using Alsaren.Infrastructure.Interfaces;

    using SHORT = System.Int16;

    /// <summary>
    /// Describes the dimensions and color format of a DIB.
    /// </summary>
    internal struct BITMAPINFO
    {
        /// <summary>
        /// Bitmap info header
        /// </summary>
        public BITMAPINFOHEADER bmiHeader;

        /// <summary>
        /// Bitmap colors
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = UnmanagedType.Struct)]
        public RGBQUAD[] bmiColors;
    }

    /// <summary>
    /// Bitmap compression mode
    /// </summary>
    internal enum BitmapCompressionMode : uint
    {
        /// <summary>
        /// Uncompressed
        /// </summary>
        BI_RGB,

        /// <summary>
        /// RLE 8 bit
        /// </summary>
        BI_RLE8,

        /// <summary>
        /// RLE 4 bit
        /// </summary>
        BI_RLE4,

        /// <summary>
        /// Bit fields
        /// </summary>
        BI_BITFIELDS,

        /// <summary>
        /// JPEG
        /// </summary>
        BI_JPEG,

        /// <summary>
        /// PNG
        /// </summary>
        BI_PNG
    }

    /// <summary>
    /// Data structure for 2D raw image source
    /// </summary>
    public struct D3RawViewPort
    {
        /// <summary>
        /// 2D image width in millimeter
        /// </summary>
        public float Width;

        /// <summary>
        /// 2D image height in millimeter
        /// </summary>
        public float Height;

        /// <summary>
        /// 2d Image left edge in millimeter
        /// </summary>
        public float Left;

        /// <summary>
        /// 2D image top edge in millimeter
        /// </summary>
        public float Top;

        /// <summary>
        /// 2D image resolution, millimeter to pixel conversion factor
        /// </summary>
        public float MMPerPixel;

        /// <summary>
        /// 2D image type, Panoramic, B, M, CF
        /// </summary>
        public ViewPortType VPType;

        /// <summary>
        /// Image index for multiple images
        /// </summary>
        public int Index;
    }

    /// <summary>
    /// Data structure for 3D follicle specification
    /// </summary>
    public struct Follicle3DInfo
    {
        /// <summary>
        /// Id of the follicle
        /// </summary>
        public long Id;

        /// <summary>
        /// Volume of the follicle
        /// </summary>
        public float Volume;

        /// <summary>
        /// Equalize volume sphere diameter
        /// </summary>
        public float SphereDiameter;

        /// <summary>
        /// 3D follicle mean diameter
        /// </summary>
        public float MeanDiametar;

        /// <summary>
        /// Width of the bounding box
        /// </summary>
        public float BoxX;
        
        /// <summary>
        /// Height of the bounding box
        /// </summary>
        public float BoxY;
        
        /// <summary>
        /// Depth of the bounding box
        /// </summary>
        public float BoxZ;

        /// <summary>
        /// Number of editing operation available, (0 = Not available)
        /// </summary>
        public ulong undoAble;

        /// <summary>
        /// Number of redoing operation available, (0 = Not available)
        /// </summary>
        public ulong redoAble;
    }

    /// <summary>
    /// Point in integer coordinates
    /// </summary>
    internal struct POINT
    {
        /// <summary>
        /// x coordinate
        /// </summary>
        public int x;

        /// <summary>
        /// y coordinate
        /// </summary>
        public int y;
    }

    /// <summary>
    /// Scan geometry parameters of a volume
    /// </summary>
    internal struct ScanGeoParam
    {
        /// <summary>
        /// Abdominal constant
        /// </summary>
        public double dAbdominalConstant;

        /// <summary>
        /// B image scan offset
        /// </summary>
        public double dBImageScanOffset;

        /// <summary>
        /// B image angle table
        /// </summary>
        public IntPtr pdBImageAngleTable;

        /// <summary>
        /// Shots angle table
        /// </summary>
        public IntPtr pdShotsAngleTable;

        /// <summary>
        /// Voxel size in meters
        /// </summary>
        public double dVoxelSizeMeters;

        /// <summary>
        /// Number of B images
        /// </summary>
        public ushort wNoOfBImages;

        /// <summary>
        /// Number of B shots
        /// </summary>
        public ushort wNoOfBShots;

        /// <summary>
        /// Number of samples
        /// </summary>
        public ushort wNoOfSamples;

        /// <summary>
        /// Geometry type
        /// </summary>
        public byte geoType;

        /// <summary>
        /// Volume shift
        /// </summary>
        public double volumeShift;
    }

    /// <summary>
    /// Stream type of the volume data
    /// </summary>
    internal enum StreamType
    {
        /// <summary>
        /// Tissue
        /// </summary>
        eTissue,

        /// <summary>
        /// Power
        /// </summary>
        ePower,

        /// <summary>
        /// Signed power
        /// </summary>
        eSingedPower,

        /// <summary>
        /// Velocity
        /// </summary>
        eVelocity,

        /// <summary>
        /// Power without direction: the power stream
        /// </summary>
        eUnsignedPower = ePower,

        /// <summary>
        /// Power with its direction: the signed power stream
        /// </summary>
        eDirectivePower = eSingedPower
    }

    /// <summary>
    /// The interop class call 3D module DLL
    /// </summary>
    internal static class SystemAPI
    {
        /// <summary>
        /// The creation of a DIB (device-independent bitmap) that an application can write to directly.
        /// The function gives you a pointer to the location of the bitmap bit values. 
        /// You can supply a handle to a file-mapping object that the function will use to create the bitmap, 
        /// or you can let the system allocate the memory for the bitmap.
        /// </summary>
        /// <param name="hdc">Handle to a device context.</param>
        /// <param name="pbmi">Pointer to structure used to describe the DIB</param>
        /// <param name="pila">type of color in use, contents of the BITMAPINFO structure</param>
        /// <param name="ppvBits">
        /// Pointer to a variable that receives a pointer to the location of 
        /// the DIB bit values
        /// </param>
        /// <param name="hSection">
        /// Handle to a file-mapping object that the function will use to create 
        /// the DIB
        /// </param>
        /// <param name="dwOffset">
        /// Offset that indicates where to begin mapping within the 
        /// file-mapping object
        /// </param>
        /// <returns>Handle to the created DIB, or NULL if the function fails.</returns>
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateDIBSection(
              IntPtr hdc
            , [In] ref BITMAPINFO pbmi
            , uint pila
            , out IntPtr ppvBits
            , IntPtr hSection
            , uint dwOffset);

        /// <summary>
        /// Select an object into the specified device context.
        /// </summary>
        /// <param name="hdc">
        /// Handle to the device context.
        /// </param>
        /// <param name="hgdiobj">object handle.</param>
        /// <returns>
        /// If the function succeeds, the return value is the handle of the object being replaced.
        /// If the function fails, the return value is NULL.
        /// </returns>
        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(
              [In] IntPtr hdc
            , [In] IntPtr hgdiobj);

        /// <summary>
        /// Create a memory device context(DC) for a device. The contexts are applicable for the display devices.
        /// </summary>
        /// <param name="hdc">
        /// Preexisting device context, a memory device context is created.
        /// </param>
        /// <returns>
        /// If the function succeeds, the return value is the handle of the device context.
        /// If the function fails, the return value is NULL.
        /// </returns>
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC([In] IntPtr hdc);

        /// <summary>
        /// Delete a memory device context.
        /// </summary>
        /// <param name="hdc">
        /// The device context to be deleted.
        /// </param>
        /// <returns>
        /// If the function succeeds, the return value is true.
        /// If the function fails, the return value is false.
        /// </returns>
        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool DeleteDC([In] IntPtr hdc);

        /// <summary>
        /// Delete a logical pen, brush, font, bitmap, region, or palette, freeing all system resources
        /// associated with the object.
        /// </summary>
        /// <param name="hObject">Handle to the object to be deleted.</param>
        /// <returns>true if the object was deleted</returns>
        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool DeleteObject([In] IntPtr hObject);

        /// <summary>
        /// Copy memory from one to another
        /// </summary>
        /// <param name="dest">destination address</param>
        /// <param name="src">source address</param>
        /// <param name="count">count of member to copy</param>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern void CopyMemory(IntPtr dest, IntPtr src, uint count);
    }

    /// <summary>
    /// The UI controls of the 3D module
    /// </summary>
    internal enum UI_CTRL
    {
        /// <summary>
        /// Members take implicit values counting up from 0, so eRenderDisplayFormat is 0 and each
        /// later member is one more than the one above it. Inserting, removing or reordering a
        /// member therefore shifts the value of every member after it.
        /// </summary>
        eRenderDisplayFormat,
        eThresholdLow,
        eThresholdHigh,
        eTransparency,
        eTransparencyCurve,
        eThresholdLowInv,
        eThresholdHighInv,
        eTransparencyInv,
        eTransparencyCurveInv,
        eRenderMode,
        eRenderType,
        ePreGamma,
        eGamma2D_Curve,
        eGamma3D_Curve,
        eGammaVCI_Curve,
        eGamma2D_Bias,
        eGamma3D_Bias,
        eGammaVCI_Bias,
        eGamma2D_OffsetX,
        eGamma3D_OffsetX,
        eGammaVCI_OffsetX,
        eGamma2D_OffsetY,
        eGamma3D_OffsetY,
        eGammaVCI_OffsetY,
        eGamma2D_PostGain,
        eGamma3D_PostGain,
        eRenderRefImage,
        eRenderLightAtt,
        eRenderLightDir,
        eRenderLightIntensity,
        eRenderShadowIntensity,
        eRenderSilhoutPercent,
        eRenderViewDir,
        eMPRVCIEnable,
        eMPRVCIthickness,
        eDepthMapEnable,
        eDepthMap,
        eFlowRenderType,
        eFlowRenderMode,
        eFlowBlendFactor,
        eThresholdLowFlow,
        eTransparencyFlow,
        eTransparencyCurveFlow,
        eGamma3D_Curve_Flow,
        eRenderMap,
        eSliceMap,
        eFlowColorMap,
        eStatusReset,
        eRawData,
        eCarData,
        eZOOM,
        eROTATEX,
        eROTATEY,
        eROTATEZ,
        eVolumeStatus,
        eMOVEX,
        eMOVEY,
        eMOVEZ,
        eMOVE,
        eMOVECenter,
        eMOVECenterX,
        eMOVECenterY,
        eMOVECenterZ,
        eRefSlicePos,
        ePPM,
        eCarGeoW,
        eCarGeoH,
        eCarGeoD,
        eMouse,
        eMouseMove,
        eMouseMoveDelta,
        eLightMove,
        eCameraStatus,
        eImageFlip,
        eTrackBallRotate,
        eROIX,
        eROIY,
        eROIZ,
        eROICenterX,
        eROICenterY,
        eROICenterZ,
        eROIScale,
        eROIResize,
        eCurveROI,
        eCurveROIX,
        eCurveROIY,
        eCurveROIZ,
        eACCEPTROI,
        eROIEdgeCaptured,
        eEnableSmartROI,
        eSmartROIA,
        eSmartROIB,
        eSmartROIC,
        eSmartROIX,
        eSmartROIY,
        eSmartROIZ,
        eSmartROICenterX,
        eSmartROICenterY,
        eSmartROICenterZ,
        eTUI_DISPLAYFORMAT,
        eTUI_CUTSLICE,
        eTUI_SLICEDIST,
        eTUI_COLORMAP,
        eTUI_MAXSLICE,
        eTUI_PREVNEXTSLICE,
        eTUI_SLICEOFFSET,
        eMC_Enable,
        eMC_Erase,
        eMC_Undo,
        eMC_Redo,
        eMC_Reset,
        eMC_MaskVol,
        eMC_MaskBit,
        eMC_FullBit,
        eMC_MaskedVol,
        eMC_SmartFace,
        eMC_SmartFaceSensitivity,
        eOmniView_ActiveLine,
        eOmniView_Line1,
        eOmniView_Line2,
        eOmniView_Line3,
        eOmniView_lineReset,
        eOmniView_lineClear,
        eOmniView_DispFormat,
        eOmniView_Refslice,
        eOmniView_ActiveLineIndex,
        eOmniView_RefreshDir,
        eOmniView_EnableVCI,
        eOmniView_VCIThickness,
        eOmniView_Linetype,
        eOmniView_ColorMapSlice,
        eOmniView_MixFactor,
        eNicheView_RefSlice,
        eNicheView_DispFormat,
        eNicheView_ModelType,
        eNicheView_ColorMapSlice,
        eNicheView_PlaneCenter,
        eFollicleView_RefSlice,
        eFollicleView_DispFormat,
        eFollicleView_ColorMapSlice,
        eFollicleView_ViewDir,
        eFollicleView_DispContourOrFill,
        eFollicleView_EditPick,
        eFollicleView_EditAdd,
        eFollicleView_EditDel,
        eFollicleView_EditMerge,
        eFollicleView_EditSplit,
        eFollicleView_EditUndo,
        eFollicleView_EditRedo,
        eFollicleView_EditReset,
        eFollicleView_Level,
        eFollicleView_MeshNum,
        eFollicleView_MeshData,
        eFollicleVIew_FollicleArray,
        eEnableNCD2D,
        eEnableNCD3D,
        eVocalIndex,
        eVocalLayers,
        eVocalContours,
        eVocalCloundPoints,
        eVocalDisplayFormat,
        eVocalRenderMode,
        eVocalContourMode,
        eVocalRefImage,
        eVocalRotateTrans,
        eVocalContourRefImage,
        eVocalStatus,
        eVocalColorMapSlice,
        eVocalReplayInitialTrans,
        eVocalShellDistance,
        eVocalDisplayMode,
        eVocalThresholdVolume,
        eVocalCalMode,
        eEndoscope3DMoveType,
        eEndoscope3DMovePoint,
        eEndoscope3DMoveVector,
        eEndoscope3DViewAngle,
        eEndoscope3DMoveOn,
        eEndoscope3DDispFormat,
        eEndoscope3DRefImage,
        eEndoscope3DTrakingType,
        eEndoscope3DDefineType,
        eEndoscope3DDefineIndex,
        eEndoscope3DFrameSkipStep,
        eEndoscopeViewTrans,
        eEndoscope3DPreDoneRefImage,
        eEndoscope3DTrackMove,
        eEndoscope3DTrackPoint,
        eEndoscope3DTrackDirection,
        eEndoscope3DAddTrans,
        eGammaMix,
        eRenderModeMix,
        eMixAlpha,
        eMultiLightSource,
        eMultiIsRenderThumbnail,
        eMultiIsReFreshThumbnail,
        /// <summary>
        /// Being the last of the sequence, this member has the value 196. That value changes if any
        /// member above it is added or removed.
        /// </summary>
        eMultiThumbnailParam
    }

    /// <summary>
    /// The UI modules of the 3D module
    /// </summary>
    internal enum UI_MODULE
    {
        /// <summary>
        /// The values are implicit, running from eRender = 0 to eEndoscope = 8, so the order of
        /// these members fixes the number each module carries.
        /// </summary>
        eRender,
        eMCUT,
        eMagicEraser,
        eOmniView,
        eNicheView,
        eFollicleView,
        eVocal,
        eExportModule,
        eEndoscope
    }

    /// <summary>
    /// The UI properties of the 3D module
    /// </summary>
    internal enum UI_PROPERTY
    {
        /// <summary>
        /// The values are implicit and start at 0, so moving an entry changes the number of every
        /// entry below it.
        /// </summary>
        eObject,
        eCamera,
        eLight,
        eRenderParam,
        eFlowRenderParam,
        eROI,
        eTUIParam,
        eMagicEraseParam,
        eOmniViewParam,
        eNicheViewParam,
        eFollicleViewParam,
        eRenderTexture,
        eVocalParam,
        eEndoscopeParam,
        /// <summary>
        /// This entry follows the 14 real properties, so its value is 14, the number of properties.
        /// It keeps that meaning only while entries are added above it.
        /// </summary>
        eNumOfProperties,

        /// <summary>
        /// No property of the engine: names the preset cache of the volume render settings.
        /// </summary>
        eVolumeRender
    }

    /// <summary>
    /// Magic eraser status
    /// </summary>
    internal struct Alsaren3D_MagicEraserStatus
    {
        /// <summary>
        /// Mask id
        /// </summary>
        public ushort MaskID;

        /// <summary>
        /// Mask value
        /// </summary>
        public ushort MaskValue;

        /// <summary>
        /// Mask bits
        /// </summary>
        public ushort MaskBits;

        /// <summary>
        /// Shift enable flag
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool ShiftEnable;

        /// <summary>
        /// Number of redoing operation available
        /// </summary>
        public uint RedoAble;

        /// <summary>
        /// Mask volume width
        /// </summary>
        public uint iWidth;

        /// <summary>
        /// Mask volume height
        /// </summary>
        public uint iHeight;

        /// <summary>
        /// Mask volume depth
        /// </summary>
        public uint iDepth;

        /// <summary>
        /// Mask volume pointer
        /// </summary>
        public IntPtr pMaskVol;
    }

    /// <summary>
    /// Palettes and gamma tables of the 3D module
    /// </summary>
    internal struct Alsaren3D_Palette_GAMMA_STR
    {
        /// <summary>
        /// Without an explicit StructLayout, a C# struct is laid out sequentially, so the order of
        /// these fields is the layout. There are 20 pointer fields, which take 80 bytes in a 32-bit
        /// process and 160 bytes in a 64-bit one.
        /// </summary>
        public IntPtr byDataGrayPalette;
        public IntPtr byDataVelocityPalette;
        public IntPtr byDataTurbulancePalette;
        public IntPtr byDataPowerPalette;
        public IntPtr byDataGrayGamma;
        public IntPtr byDataVelocityGamma;
        public IntPtr byDataTurbulanceGamma;
        public IntPtr byDataPowerGamma;
        public IntPtr fGreyBlendDecisionTable;
        public IntPtr fPowerBlendDecisionTable;
        /// <summary>
        /// The _RenderImage fields repeat the ten fields above, name for name and in the same
        /// order. A field added to one group without a matching field in the other breaks that
        /// pairing.
        /// </summary>
        public IntPtr byDataGrayPalette_RenderImage;
        public IntPtr byDataVelocityPalette_RenderImage;
        public IntPtr byDataTurbulancePalette_RenderImage;
        public IntPtr byDataPowerPalette_RenderImage;
        public IntPtr byDataGrayGamma_RenderImage;
        public IntPtr byDataVelocityGamma_RenderImage;
        public IntPtr byDataTurbulanceGamma_RenderImage;
        public IntPtr byDataPowerGamma_RenderImage;
        public IntPtr fGreyBlendDecisionTable_RenderImage;
        public IntPtr fPowerBlendDecisionTable_RenderImage;
    }

    /// <summary>
    /// Vocal result export
    /// </summary>
    public struct VocalInfoExport
    {
        /// <summary>
        /// Volume
        /// </summary>
        public float Volume;

        /// <summary>
        /// Surface
        /// </summary>
        public float Surface;

        /// <summary>
        /// Initial transform matrix
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public float[] initialTrans;

        /// <summary>
        /// Histogram
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public int[] Hist;

        /// <summary>
        /// Lower threshold volume
        /// </summary>
        public float LowerThrVolume;

        /// <summary>
        /// Higher threshold volume
        /// </summary>
        public float HigherThrVolume;
    }

    /// <summary>
    /// Vocal state
    /// </summary>
    internal enum VocalState
    {
        /// <summary>
        /// None is 0, so it is the value of a freshly created or default VocalState.
        /// </summary>
        None,
        Start,
        Done,
        Edit,
        ReDo
    }

    /// <summary>
    /// Volume geometry type
    /// </summary>
    internal enum VolGeoType
    {
        /// <summary>
        /// Torus is 0, so a default VolGeoType reads as Torus rather than as an unset value.
        /// </summary>
        Torus,
        Linear,
        Cylinder,
        Fan
    }
}
