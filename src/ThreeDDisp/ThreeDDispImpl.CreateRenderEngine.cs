/*
 * Chooses the platform-specific render-engine factory at call time, based on the shared static
 * _win flag.
 */
using System.Runtime.InteropServices;

using Alsaren.DataManager;
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager.Infrastructure;
using Alsaren.DataManager.Process;
using Alsaren.DataManager.Enum.Private;
using Alsaren.DataManager.Utilities;
using Alsaren.DataManager.GraphTransform;
using Alsaren.Infrastructure;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.Infrastructure.Logging;
using Alsaren.Infrastructure.Interfaces;
using Alsaren.Infrastructure.FileChecker;
using Alsaren.Infrastructure.Win64;
using Alsaren.ProcessUnits.DisplayLib.TFModeDisp.AutoNT;
using System.Timers;
using Alsaren.ProcessUnits.DisplayLib.ThreeDDisp;

namespace Alsaren.ProcessUnits.DisplayLib.ThreeDDisp
{
    internal partial class ThreeDDispImpl // Visualizer functions
    {
        #region Architecture
        /// <summary>
        /// Delegates to the Win or the Other nested implementation, depending on _win, and returns
        /// that implementation's result unchanged.
        /// </summary>
        public static bool PIA_Alsaren3D_CreateRenderEngine()
        {
            return (_win) ? ThreeDDispImpl.Win.PIA_Alsaren3D_CreateRenderEngine() : ThreeDDispImpl.Other.PIA_Alsaren3D_CreateRenderEngine();
        }
        #endregion
    }
}
