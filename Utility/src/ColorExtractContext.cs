/*
 * Extracts, once per copper colour, the layer grey of one colour (BGR) sample and its outer box.
 * The override colour, when given, replaces every layer's colour. Vertical lines are removed from
 * the grey when asked. Everything made here is disposed with the context.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using LeBaiTu.Common;
using LeBaiTu.Imaging;

namespace Utility
{
    /// <summary>
    /// Keeps one grey copper layer per effective colour, extracted from a single colour sample, and
    /// finds the board outline on it. GetSampleGray uses the override colour when one was given,
    /// otherwise the layer's. Under a lock on the cache it either returns the stored grey or builds
    /// one: a cleared buffer the size of the sample is filled by the colour extraction, has its
    /// vertical lines stripped if asked, and is stored. GetOutBox runs the outline search on that
    /// grey with the context's threshold. Greys are handed out without copying and stay owned by
    /// the context, which frees them on Dispose, so they must not be used after it.
    /// </summary>
    internal sealed class ColorExtractContext : IDisposable
    {
        private readonly IBitmapData _sample;
        private readonly int _thresh;
        private readonly CopperLayerColor? _overrideColor;
        private readonly bool _removeVerLine;
        /// <summary>
        /// The key is the whole struct, so two colours equal in V1..V3 but with other tolerances
        /// get separate greys.
        /// </summary>
        private readonly Dictionary<CopperLayerColor, BitmapData> _grays = new Dictionary<CopperLayerColor, BitmapData>();

        public ColorExtractContext(IBitmapData sample, int thresh, CopperLayerColor? overrideColor, bool removeVerLine)
        {
            _sample = sample;
            _thresh = thresh;
            _overrideColor = overrideColor;
            _removeVerLine = removeVerLine;
        }

        public ActionResultValue<IBitmapData> GetSampleGray(CopperLayerColor layerColor)
        {
            CopperLayerColor color = _overrideColor ?? layerColor;
            lock (_grays)
            {
                if (!_grays.TryGetValue(color, out BitmapData gray))
                {
                    gray = new BitmapData(_sample.Width, _sample.Height, PixelFormatInfo.Gray_8U, true);
                    Tools.getLayerFromDIB(_sample, gray, color.V1, color.V2, color.V3, color.Err1, color.Err2, color.Err3, false);
                    if (_removeVerLine)
                        Tools.removeVerLine(gray.Scan0, gray.Width, gray.Stride, gray.Height);
                    _grays.Add(color, gray);
                }
                return ActionResultValue<IBitmapData>.CreateSuccess(gray);
            }
        }

        public ActionResultValue<OutBox> GetOutBox(CopperLayerColor layerColor)
        {
            IBitmapData gray = GetSampleGray(layerColor).Data;
            Tools.getOutBox(gray.Scan0, gray.Width, gray.Stride, gray.Height, _thresh, out Rectangle box, out float angle);
            if (box.Width < 1 || box.Height < 1)
                return ActionResultValue<OutBox>.CreateFault(-2, "NoOutBox");
            return ActionResultValue<OutBox>.CreateSuccess(new OutBox { ROI = box, Angle = angle });
        }

        public void Dispose()
        {
            foreach (BitmapData gray in _grays.Values)
                gray.Dispose();
            _grays.Clear();
        }
    }
}
