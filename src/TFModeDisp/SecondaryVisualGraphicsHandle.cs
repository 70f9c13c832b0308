using Alsaren.DataManager.GraphTransform;
using Alsaren.DataManager.Render;
using Alsaren.Infrastructure.DataTypes;
using Alsaren.DataManager.Processing;
using Alsaren.DataManager;
using System;

namespace Alsaren.ProcessUnits.DisplayLib.TFModeDisp
{
    /// <summary>
    /// Used to store graphics info of the visualizer
    /// </summary>
    internal class SecondaryVisualGraphicsHandle: IDisposable
    {
        public BitmapInfo BitmapData => _bitmapData;
        private IRenderManager _renderManager;
        public IRenderManager RenderManager => _renderManager;

        private readonly IVisualizer _visualizer;
        private BitmapInfo _bitmapData;

        private IRenderManager _masterRenderManager;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="visualizer"> The visualizer this handle draws for </param>
        public SecondaryVisualGraphicsHandle(IVisualizer visualizer)
        {
            _renderManager = null;

            _visualizer = visualizer;

            // Resolution level of the secondary screen (zoomscale=4)
            _bitmapData = new BitmapInfo(visualizer, 4);
        }

        /// <summary>
        /// Disable rendering
        /// </summary>
        public void Disable()
        {
            // The render manager has to release the bitmap and region before the bitmap's own data
            // is cleared below.
            if (_renderManager != null)
            {
                if (_bitmapData != null)
                {
                    _renderManager.ClearBitmapData(_bitmapData);
                }

                _renderManager.ClearRenderRegion(_visualizer);
            }

            // Runs even with no render manager, so a disabled view never keeps old image data.
            _bitmapData?.Clear();
        }

        public void Dispose()
        {
            if (_bitmapData != null)
            {
                _bitmapData.Dispose();
                // Set to null so Disable, MemZero and UpdateViewportRects do nothing after
                // disposal instead of using a disposed bitmap.
                _bitmapData = null;
            }
        }

        /// <summary>
        /// Draw image
        /// </summary>
        /// <param name="maxHandles"> Supports the concurrent number of processing threads </param>
        /// <param name="param"> graph transformation </param>
        /// <param name="swSconverter"> The software graph transformer </param>
        /// <param name="dirtyRect"> The region to redraw </param>
        public void DrawImage(int maxHandles, GraphTransformParam param, GraphTransformer swSconverter,
            IntRect dirtyRect)
        {
            // Drawing is skipped until Update has supplied a render manager, so calls before that
            // leave the bitmap untouched.
            if (RenderManager != null && swSconverter != null && param != null)
            {
                swSconverter.SwGraphTransform(param, BitmapData, dirtyRect, true);
                // The finished bitmap goes to the master render manager, not the secondary one; if
                // no master has been passed yet, it receives null.
                BitmapData.UpdateToRender(true, _masterRenderManager, 0d);
            }
        }

        /// <summary>
        /// Clears the data stored in the bitmap
        /// </summary>
        public void MemZero()
        {
            _bitmapData?.ClearBitmap();
        }

        /// <summary>
        /// Prepare rendering resources
        /// </summary>
        /// <param name="width"> The actual width of the image </param>
        /// <param name="height"> The actual height of the image </param>
        public void PrepareBitmap(int width, int height)
        {
            // Without a render manager the bitmap keeps its old size; a later PrepareBitmap must
            // be called once Update has set one.
            if (_renderManager != null)
            {
                _bitmapData.Resize(width, height);

                // Initialize rendering resources
                _renderManager.SetBitmapData(_bitmapData);
            }
        }

        /// <summary>
        /// Sets the render region of the visualizer
        /// </summary>
        /// <param name="viewPort"> The region to render into </param>
        public void SetRenderRegion(IntRect viewPort)
        {
            if (_renderManager != null)
            {
                // Pending dirty areas are dropped because a new viewport makes them stale.
                _bitmapData?.ClearDirtyRect(false);

                _renderManager.SetRenderRegion(_visualizer, viewPort);
            }
        }

        /// <summary>
        /// Processes the passed render manager
        /// </summary>
        /// <param name="param">The render manager to set</param>
        /// <param name="masterRenderManager">The master render manager from the visual display panel, exist for child secondary switch</param>
        /// <param name="viewPort"> The region to render into </param>
        public void Update(object param, IRenderManager masterRenderManager, IntRect viewPort)
        {
            // Stored before the null check so DrawImage always pushes to the master passed on the
            // latest call, even when the secondary render manager is being removed.
            _masterRenderManager = masterRenderManager;

            if (param == null)
            {
                if (_renderManager != null)
                {
                    _renderManager.ClearBitmapData(_bitmapData);
                    _renderManager.ClearRenderRegion(_visualizer);
                }

                // object can't remove from vairbalesBank, but data instance must Clear to avoid exception.
                _bitmapData.Clear();
            }

            // Any non-IRenderManager object here throws InvalidCastException after the old manager
            // has already been cleared; null is allowed and leaves the handle with no renderer.
            _renderManager = (IRenderManager) param;

            // The master is told about the new secondary manager, including null, so it stops
            // using one that was just cleared.
            masterRenderManager?.SetSecondaryRenderManager(_renderManager);

            if (_renderManager != null)
            {
                _renderManager.SetRenderRegion(_visualizer, viewPort);
            }
        }

        /// <summary>
        /// Calculate visual graph size based on screen rectangle
        /// </summary>
        public void UpdateViewportRects()
        {
            if (_renderManager != null)
            {
                _renderManager.ClearBitmapData(_bitmapData);
            }

            _bitmapData?.Clear();
        }
    }
}
