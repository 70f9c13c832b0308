/*
 * Holds data for the 3D display. A struct keeps the screen rectangles for each view layout:
 * output, quad, dual, single and free view. A disposable class owns native palette and gamma
 * tables for the gray, velocity, turbulence and directional power modes. It can expose those
 * tables as a struct of raw start addresses.
 */
using System;
using Alsaren.DataManager.Utilities;
using Alsaren.Infrastructure.DataTypes;

namespace Alsaren.ProcessUnits.DisplayLib.ThreeDDisp
{
    /// <summary>
    /// Being a struct, it is copied on assignment, so calling Reset on a copy leaves the original
    /// rectangles unchanged.
    /// </summary>
    internal struct Alsaren3D_DISPLAY_DEVICE_STR
    {
        // 绘图区域信息
		public IntRect rScreenOutputRect;						// 输出区域

		// 绘图场景定制
		public IntRect rScreenQuadRectA;						// QuadView_A
		public IntRect rScreenQuadRectB;						// QuadView_B
		public IntRect rScreenQuadRectC;						// QuadView_C
		public IntRect rScreenQuadRectRender;					// QuadView_Render

		public IntRect rScreenDualRectRef;						// DualView_Left
		public IntRect rScreenDualRectRender;					// DualView_Right

		public IntRect rScreenSingleRect;						// SingleView

        public IntRect rScreenFreeViewRef;						// FreeView_Left
		public IntRect rScreenFreeViewRender;					// FreeView_Right

        /// <summary>
        /// Resets each of the ten rectangles, including the overall output rectangle, by calling
        /// each one's own Reset.
        /// </summary>
        public void Reset()
        {
            rScreenOutputRect.Reset(); 

            rScreenQuadRectA.Reset();
            rScreenQuadRectB.Reset();
            rScreenQuadRectC.Reset();				
            rScreenQuadRectRender.Reset();	

            rScreenDualRectRef.Reset();				
            rScreenDualRectRender.Reset();			

            rScreenSingleRect.Reset();				

            rScreenFreeViewRef.Reset();				
            rScreenFreeViewRender.Reset();
        }
    }

    // 调色板 & 伽玛
    internal class Alsaren3D_Palette_GAMMA : IDisposable
    {
        /// <summary>
        /// Palette tables are allocated with 3 * 256 = 768 elements, three times the 256 of each
        /// gamma table.
        /// </summary>
        public NativeArray byDataGrayPalette;                       // 灰度模式调色板数据
        public NativeArray byDataVelocityPalette;                   // 速度模式调色板数据
        public NativeArray byDataTurbulancePalette;                 // 紊流模式调色板数据
        public NativeArray byDataPowerPalette;                      // 方向能量模式调色板数据
        // 合成透视
        public NativeArray byDataGrayGamma;					        // Bmode灰度-灰度  灰度Gamma
        public NativeArray byDataVelocityGamma;                     // 速度Gamma
        public NativeArray byDataTurbulanceGamma;                   // 紊流Gamma
        public NativeArray byDataPowerGamma;                        // 方向能量Gamma

        /// <summary>
        /// All eight tables are allocated up front, so every field is non-null from construction
        /// until Dispose.
        /// </summary>
        public Alsaren3D_Palette_GAMMA()
        {
            byDataGrayPalette = new NativeArray(3 * 256);
            byDataVelocityPalette = new NativeArray(3 * 256);       
            byDataTurbulancePalette = new NativeArray(3 * 256);     
            byDataPowerPalette = new NativeArray(3 * 256);

            byDataGrayGamma = new NativeArray(1 * 256);             
            byDataVelocityGamma = new NativeArray(1 * 256);         
            byDataTurbulanceGamma = new NativeArray(1 * 256);       
            byDataPowerGamma = new NativeArray(1 * 256);
        }

        /// <summary>
        /// Releases all eight native tables. Addresses taken earlier through ToNativeStruct must
        /// not be used after this call.
        /// </summary>
        public void Dispose()
        {
            byDataGrayPalette.Dispose();
            byDataVelocityPalette.Dispose();
            byDataTurbulancePalette.Dispose();
            byDataPowerPalette.Dispose();

            byDataGrayGamma.Dispose();
            byDataVelocityGamma.Dispose();
            byDataTurbulanceGamma.Dispose();
            byDataPowerGamma.Dispose();
        }

        /// <summary>
        /// Only the Start addresses are copied, so the returned struct owns no memory and stays
        /// usable only while this object is alive and not disposed.
        /// </summary>
        public Alsaren3D_Palette_GAMMA_STR ToNativeStruct()
        {
            return new Alsaren3D_Palette_GAMMA_STR()
            {
                byDataGrayPalette = byDataGrayPalette.Start,
                byDataVelocityPalette = byDataVelocityPalette.Start,
                byDataTurbulancePalette = byDataTurbulancePalette.Start,
                byDataPowerPalette = byDataPowerPalette.Start,
                byDataGrayGamma = byDataGrayGamma.Start,
                byDataVelocityGamma = byDataVelocityGamma.Start,
                byDataTurbulanceGamma = byDataTurbulanceGamma.Start,
                byDataPowerGamma = byDataPowerGamma.Start
            };
        }
    }
};
