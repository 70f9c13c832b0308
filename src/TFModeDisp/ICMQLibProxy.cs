namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    using System;
    using System.Runtime.InteropServices;
    using Alsaren.DataTypes;
    using Alsaren.Infrastructure.DataTypes;

    /// <summary>
    /// Cardio Measurement Qualification Library Proxy defing the algorithm.
    /// It was an interface in C++, I am creating an interface in CS to
    /// make it easier to call the interface. Hopefully easier when doing unit test.
    /// </summary>
    internal interface ICMQLibProxy : IDisposable
    {
        /// <summary>
        /// Call the C++ function PIA_Cardiac_Initialize
        /// </summary>
        /// <param name="srView">The SR View type.</param>
        /// <param name="pinnedSegmentIds">The segmentation mapping for pinned regions.</param>
        void CardiacInitialize(SrViewType srView, int[] pinnedSegmentIds);

        /// <summary>
        /// Call the C++ function PIA_Cardiac_Segmentation
        /// </summary>
        /// <param name="start">the start index pointer to the image data, signed even it is unsigned</param>
        /// <param name="imageSize">image height and width</param>
        /// <param name="points">roi points</param>
        /// <param name="i">scan frame index</param>
        /// <param name="innerArray">segment Info Pointer</param>
        /// <param name="innerArrayLength">segment info pointer length</param>
        /// <param name="srSegCount">segment info count number</param>
        /// <param name="speciesType">speciesType</param>
        void CardiacSegmentation(
            IntPtr start,
            IntSize imageSize,
            VecPoint[] points,
            int i,
            SegmentInfo[] innerArray,
            int innerArrayLength,
            ref int srSegCount,
            SrSpeciesType speciesType);

        /// <summary>
        /// Call the C++ function PIA_Cardiac_Rat_Segmentation
        /// </summary>
        /// <param name="start">the start index pointer to the image data, signed even it is unsigned</param>
        /// <param name="imageSize">image height and width</param>
        /// <param name="endoPoints">endopoints</param>
        /// <param name="i">scan frame index</param>
        /// <param name="epiPoints">epipoints</param>
        /// <param name="innerArray">segment Info Pointer</param>
        /// <param name="srSegCount">segment info count number</param>
        /// <param name="smoothBound">smooth boundary</param>
        /// <param name="length">boundary length</param>
        /// <param name="mwt">mwt</param>
        void RatCardiacSegmentation(
            IntPtr start,
            IntSize imageSize,
            [In][Out] VecPoint[] endoPoints,
            int i,
            [In][Out] VecPoint[] epiPoints,
            SegmentInfo[] innerArray,
            ref int srSegCount,
            bool smoothBound,
            int length,
            int mwt);

        /// <summary>
        /// Call the C++ function PIA_Cardiac_AI_ROI_PostProcess
        /// </summary>
        /// <param name="imageSize">image size</param>
        /// <param name="yx0">source array of endo and epi points, contains all endo points then comes epiipoints.</param>
        /// <param name="yxs">length of the source array</param>
        /// <param name="segmentInfo0">dest array of segments, will be filled with segment infos.</param>
        /// <param name="segmentInfos">dest array length</param>
        /// <param name="srSegCount">segment info count number</param>
        void AiRoiPostProcess(
            IntSize imageSize,
            int[] yx0,
            int yxs,
            SegmentInfo[] segmentInfo0,
            int segmentInfos,
            ref int srSegCount);

        /// <summary>
        /// AI ROI merge
        /// </summary>
        /// <param name="endo">points</param>
        /// <param name="epi">epi points</param>
        /// <param name="endoLength">endo point length</param>
        /// <param name="epiLength">epi point length</param>
        /// <param name="numOfPtsPerLayer">num of point per layer</param>
        /// <param name="numOfItvPts">number of it vpoints</param>
        /// <param name="segmentInfo0">segment info</param>
        /// <param name="srSegCount">seg count</param>
        /// <param name="thetaInput">theta input</param>
        /// <param name="thetaRotate">theta rotate</param>
        /// <returns>true if success</returns>
        bool AiRoiPostProcess(
            int[] endo,
            int[] epi,
            int endoLength,
            int epiLength,
            int numOfPtsPerLayer,
            int numOfItvPts,
            SegmentInfo[] segmentInfo0,
            ref int srSegCount,
            float thetaInput,
            float thetaRotate);

        /// <summary>
        /// Call the C++ function PIA_Cardiac_MotionTracking
        /// </summary>
        /// <param name="start">the start index pointer to the image data</param>
        /// <param name="imageSize">image height and width</param>
        /// <param name="innerArray">array of endo and epi points, contains all endo points then comes epiipoints</param>
        /// <param name="intPtr">the result of fill index</param>
        /// <param name="intSize">image height and width</param>
        /// <param name="segmentInfos">source array of pinned segments</param>
        /// <param name="innerArrayLength">length of the innerArray</param>
        /// <param name="srSegCount">length of the segmentInfos</param>
        /// <param name="mask">interpolated index mask</param>
        /// <param name="weights0">warping weights</param>
        /// <param name="region">calculation region</param>
        /// <returns>false when the tracking failed</returns>
        unsafe bool CardiacMotionTracking(
            IntPtr start,
            IntSize imageSize,
            SegmentInfo[] innerArray,
            IntPtr intPtr,
            IntSize intSize,
            SegmentInfo[] segmentInfos,
            int innerArrayLength,
            int srSegCount,
            IntPtr mask,
            float* weights0,
            InterestRegion region);

        /// <summary>
        /// Call the C++ function PIA_Cardiac_MotionParamsCalculation
        /// </summary>
        /// <param name="srcdst">source and the result, where there is interpolated calculation</param>
        /// <param name="endTruthSegs">Array of manual segments at ED. true orientation</param>
        /// <param name="param">CalcParams parameter</param>
        /// <param name="weights0">warping weights</param>
        /// <param name="volumeInfos">volume info</param>
        /// <param name="output_strain_glb">output strain strengh</param>
        /// <param name="output_strain_fw">output strain fw</param>
        unsafe bool CardiacMotionParamsCalculation(
            SegmentInfo* srcdst,
            SegmentInfo[] endTruthSegs,
            ref CalcParams param,
            float* weights0,
            CMQLibProxy.SimpsonVolumeInfo* volumeInfos,
            float* output_strain_glb,
            float* output_strain_fw);

        /// <summary>
        /// Call the C++ function PIA_Cardiac_CalcStrain_LARV
        /// </summary>
        /// <param name="srcdst">source and the result, where there is interpolated calculation</param>
        /// <param name="endTruthSegs">Array of manual segments at ED. true orientation</param>
        /// <param name="param">CalcParams parameter</param>
        /// <param name="maxKey">Max Key</param>
        /// <param name="edFrms">End diastolic index</param>
        /// <param name="edCount">End Diastolic Count</param>
        /// <param name="weights0">warping weights</param>
        /// <param name="output_strain_glb">output strain strengh</param>
        /// <param name="output_strain_fw">output strain fw</param>
        unsafe bool CalcStrainLARV(
            SegmentInfo* srcdst,
            SegmentInfo[] endTruthSegs,
            ref CalcParams param,
            int maxKey,
            int* edFrms,
            int edCount,
            float* weights0,
            float* output_strain_glb,
            float* output_strain_fw);

        /// <summary>
        /// Call the C++ function PIA_Cardiac_resize_ROI
        /// </summary>
        /// <param name="midPoints">mid points</param>
        /// <param name="vecPoints">vecPoints</param>
        /// <param name="noRefPts">number of ref points</param>
        void ResizeRoi(VecPoint[] midPoints, VecPoint[] vecPoints, int noRefPts);

        /// <summary>
        /// Call the C++ function PIA_Cardiac_Simpson_VolumeCalculation
        /// </summary>     
        /// <param name="yx0">source array of endo and epi points, contains all endo points then comes epiipoints</param>
        /// <param name="yxs">length of the source array</param>
        /// <param name="layers">segment info, instead of a fixed number</param>
        /// <param name="l">result left heart volume</param>
        /// <param name="bisector">result apical line in pixel unit</param>
        /// <param name="apical">result apical point in pixel unit</param>
        /// <param name="layer_xs">layer_xs</param>
        /// <param name="layer_ys">layer_ys</param>
        /// <param name="cmPerPixel">cmPerPixel</param>
        /// <param name="volume">result volume</param>
        unsafe void Simpson_VolumeCalculation(
            int* yx0,
            int yxs,
            int layers,
            float* l,
            float* bisector,
            float* apical,
            float* layer_xs,
            float* layer_ys,
            float cmPerPixel,
            float* volume);

        /// <summary>
        /// Call the C++ function PIA_Cardiac_FindEDV_ESV_FrameIndex
        /// </summary>
        /// <param name="volumes">result volume</param>
        /// <param name="frameNumbers">result frame</param>
        /// <param name="volumesLength">volume length</param>
        /// <param name="frameRate">frame rate</param>
        /// <param name="maxHeartRate">max heart rate</param>
        /// <param name="sampleRate">sample rate</param>
        /// <param name="edvFrameIndex">edv frame index</param>
        /// <param name="esvFrameIndex">esv frame index</param>
        unsafe void FindEdvEsvFrameIndex(
            float* volumes,
            int* frameNumbers,
            int volumesLength,
            float frameRate,
            int maxHeartRate,
            int sampleRate,
            ref int edvFrameIndex,
            ref int esvFrameIndex);

        /// <summary>
        /// Call the C++ function PIA_Cardiac_Drifts_Compensation
        /// </summary>
        /// <param name="srcdst">source and the result, where there is interpolated calculation</param>
        /// <param name="noFrames">number of frames</param>
        /// <param name="noFrSegs">number of segments per frame</param>
        /// <param name="endTruthSegs">manual segments at ED, serve as reference for DriftsCompensation</param>
        unsafe void DriftsCompensation(SegmentInfo* srcdst, int noFrames, int noFrSegs, SegmentInfo[] endTruthSegs);

        /// <summary>
        /// Call the C++ function PIA_Cardiac_CalcVelocity_Vector
        /// </summary>
        /// <param name="srcdst">source and the result, where there is interpolated calculation</param>
        /// <param name="param">CalcParams parameter</param>
        /// <param name="edFrameIndex">ED (end of diastole) index</param>
        /// <param name="numOfEd">nmber of ED frames, edFrmNum in graphincal code</param>
        /// <param name="fps">fps, frameRate in graphincal code</param>
        /// <returns>true if calculated to vector. false if calculated to scaler</returns>
        unsafe bool CalcVelocityVet(SegmentInfo* srcdst, CalcParams param, int[] edFrameIndex, int numOfEd, float fps);

        /// <summary>
        /// Call the C++ function PIA_Cardiac_ValidateStrainData
        /// </summary>
        /// <param name="srcdst">source and the result, where there is interpolated calculation</param>
        /// <param name="param">CalcParams parameter</param>
        /// <returns>true useful </returns>
        unsafe bool ValidateStrainData(SegmentInfo* srcdst, ref CalcParams param);

        /// <summary>
        /// Call the C++ function PIA_Cardiac_CalcVvi
        /// </summary>
        /// <param name="srcdst">source and the result, where there is interpolated calculation</param>
        /// <param name="vviPoints">vviPoints to store resulted svi points</param>
        /// <param name="param">CalcParams parameter</param>
        unsafe void CalcVvi(SegmentInfo* srcdst, VecPoint* vviPoints, CalcParams param);

        /// <summary>
        /// Call the C++ function PIA_Cardiac_CalcVelocity_Human
        /// </summary>
        /// <param name="srcdst">source and the result, where there is interpolated calculation</param>
        /// <param name="param">CalcParams parameter</param>
        /// <param name="fps">fps, frameRate in graphincal code</param>
        /// <param name="ptrDispGlobal">ptrDispGlobal</param>
        /// <param name="ptrVelGlobal">ptrVelGlobal</param>
        /// <returns>true if success</returns>
        unsafe bool CalcVelocityHuman(
            SegmentInfo* srcdst,
            CalcParams param,
            float fps,
            float* ptrDispGlobal,
            float* ptrVelGlobal);

        /// <summary>
        /// Call the C++ function PIA_Cardiac_CalcVelocity_LARV
        /// </summary>
        /// <param name="srcdst">source and the result, where there is interpolated calculation</param>
        /// <param name="param">param</param>
        /// <param name="ptrDispGlobal">vdvptrDispGlobalscalar </param>
        /// <returns>true if success</returns>
        unsafe bool CalcVelocityLARV(SegmentInfo* srcdst, CalcParams param, float* ptrDispGlobal);

        /// <summary>
        /// Call the C++ function PIA_Cardiac_Temporal_Regulation
        /// </summary>
        /// <param name="srcdst">source and the result, where there is interpolated calculation</param>
        /// <param name="param">param</param>
        /// <param name="weights0">weights</param>
        unsafe void TemporalRegulation(SegmentInfo* srcdst, CalcParams param, float* weights0);

        /// <summary>
        /// Call the C++ function PIA_Cardiac_CalcVolumeInfos
        /// </summary>
        /// <param name="srcdst">sourceand</param>
        /// <param name="endTruthSegs">endTruthSegs for LV/RV detection</param>
        /// <param name="param">param</param>
        /// <param name="volumeInfos">get résult</param>
        /// <returns>true if success</returns>
        unsafe bool CalcVolumeInfos(
            SegmentInfo* srcdst,
            SegmentInfo[] endTruthSegs,
            ref CalcParams param,
            CMQLibProxy.SimpsonVolumeInfo* volumeInfos);
    }
}
