/*
 * Holds reference layers keyed by full name and works out which one a sample image shows.
 * ClassifySample may rescale the sample first. It then correlates the sample against every layer
 * at each scale level in turn, keeping only candidates close to the best score. For the top
 * candidates it refines the outline at four rotations, can confirm a candidate by reading its
 * label through an OCR provider, and finally measures brightness inside the winning outline.
 * SpecifySample skips the ranking and refines one named layer at a chosen rotation. Layers are
 * initialised with the library's scale levels when added, and disposed when replaced, cleared or
 * when the library is disposed.
 */
using LeBaiTu.Common;
using LeBaiTu.Imaging;
using LeBaiTu.Imaging.GDI;
using LeBaiTu.Imaging.OpenCvSharp;
using LeBaiTu.Log;
using OpenCvSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Utility
{
    /// <summary>
    /// 开料样本资料库：可快速匹配出样本属于哪份资料。
    /// 通过 UseBoardSide 控制加载的 Layer 最终决议的使用正面或者反面。
    /// </summary>
    public sealed class MaterialLib: IDisposable
    {       
        //保存的开料资料项目，Key为FullName
        private readonly ConcurrentDictionary<string, LayerItem> _layerItems = new ConcurrentDictionary<string, LayerItem>();
        /// <summary>
        /// Divisors for thumbnail resolution, walked in array order by CoefMatchResults. Each level
        /// narrows the candidate set that the next level sees, so a coarse-to-fine order keeps
        /// later, costlier passes small.
        /// </summary>
        private readonly int[] _scaleLevels;
        /// <summary>
        /// 阈值，用于识别前景和背景
        /// </summary>
        public int BlankThresh { get; set; } = 50;

        /// <summary>
        /// 阈值，用于识别前景和背景
        /// </summary>
        public int OutBoxThresh { get; set; } = 50; 
        /// <summary>
        /// 最低吻合率，要匹配需要大于该数值
        /// 该参数影响匹配速度，建议0.8
        /// </summary>
        public float MinCoefMatchRate { get; set; } = 0.8f; //用于筛选，该参数影响速度，建议0.8

        /// <summary>
        /// 乘数，用于粗筛有效结果：值越大粗筛出的合格匹配点越多，影响速度
        /// 0.88:筛选85%以上的匹配点进入下一步处理
        /// 默认0.88,范围[0.5-1.0]
        /// </summary>
        public float CoefKickRate { get; set; } = 0.88f; //乘数，0.88:筛选85%以上的匹配点进入下一步处理

        /// <summary>
        /// Coef并行计算，0：作用无限大
        /// 默认8
        /// </summary>
        public int CoefParallelism { get; set; } = 8; 
        /// <summary>
        /// 进一步精细匹配的数量，默认6
        /// 该参数影响速度
        /// </summary>
        public int NumberOfItems2Adjust { get; set; } = 6;
        /// <summary>
        /// 启用Label排序
        /// </summary>
        public bool EnableLabelSort { get; set; } = false;
        /// <summary>
        /// 标签排序差异，默认0.0025，值越大识别精度越低，与 EnableLabelSort 一起使用[0.0 - 0.1]
        /// </summary>
        public float LabelSortDiff { get; set; } = 0.0025f; //标签排序差异
        /// <summary>
        /// 不同角度时，防止误判增加此参数[0.0 - 0.1]
        /// </summary>
        public float Rotation180Diff { get; set; } = 0.0025f; //不同角度时，防止误判增加此参数

        /// <summary>
        /// 除去垂线开关
        /// </summary>
        public bool RemoveVerLine { get; set; } = true;

        /// <summary>
        /// Subtracted from each layer's PromotePrecise before outline tuning during classification
        /// only. SpecifySample passes the layer's PromotePrecise unchanged.
        /// </summary>
        public int OutboxTuningAcc { get; set; } = 0;

        /// <summary>
        /// X 缩放比例
        /// </summary>
        public float ScaleRatioX { get; set; } = 1f;

        /// <summary>
        /// Y 缩放比例
        /// </summary>
        public float ScaleRatioY { get; set; } = 1f;

        /// <summary>
        /// 库容量大小
        /// </summary>
        public int Count => _layerItems.Count;

        /// <summary>
        /// 是否使用CUDA计算
        /// </summary>
        public bool UseCuda { get; }

        /// <summary>
        /// 资料以哪一面为主,默认以资料正面为主
        /// </summary>
        public UseBoardSide UseBoardSide { get; }

        /// <summary>
        /// The array is stored as given, not copied. It is also handed to every LayerItem.Init, so
        /// it must match the levels the thumbnails were built for.
        /// </summary>
        public MaterialLib(int[] scaleLevels, UseBoardSide useBoardSide = UseBoardSide.MaterialDefined, bool useCuda = false)
        {
            // CoefMatchResults reads this array later, so its length decides whether CoefKickRate
            // is applied. With a single level, every nonzero score survives.
            _scaleLevels = scaleLevels;
            UseCuda = useCuda;
            this.UseBoardSide = useBoardSide;
            // The CUDA environment is prepared once here, before any outline tuning that is asked
            // to use it.
            if (useCuda)
                Tools.PrebuildCudaEnv();
        }

        /// <summary>
        /// 是否包含指定的层资料
        /// </summary>
        /// <param name="fullName"></param>
        /// <returns></returns>
        public bool Contains(string fullName) => _layerItems.ContainsKey(fullName);

        /// <summary>
        /// 尝试增加或更新图层项目
        /// </summary>
        /// <param name="layerItem"></param>
        /// <returns></returns>
        public bool TryAddOrUpdateLayer(LayerItem layerItem)
        {
            // Init runs before the item is visible in the dictionary, so a concurrent
            // classification never sees an item without scale thumbnails.
            layerItem.Init(_scaleLevels);
            // On a key collision the previous item is disposed and replaced. A match that is still
            // holding the old item then hits its IsDisposed checks. The method returns true in
            // every case.
            _layerItems.AddOrUpdate(layerItem.FullName, (_) => layerItem, (_, oldItem) =>
            {
                oldItem.Dispose();
                return layerItem;
            });
            return true;
        }

        /// <summary>
        /// 清空
        /// </summary>
        public void Clear()
        {
            // Iterates a snapshot and removes each key with TryRemove. An item removed by another
            // thread at the same moment is disposed only by whichever caller actually removed it.
            foreach (KeyValuePair<string, LayerItem> d in _layerItems.ToArray())
            {
                if (_layerItems.TryRemove(d.Key, out LayerItem value))
                {
                    if (value == null)
                    {
                        continue;
                    }
                    value.Dispose();
                }
            }
        }

        /// <summary>
        /// 获取当前已载入的材料
        /// </summary>
        /// <returns></returns>
        public string[] GetLoadedLayers()
        {
            // Names are returned in ordinal-independent OrderBy order of FullName, so repeated
            // calls list the layers in a stable order.
            return _layerItems.Values.OrderBy(d => d.FullName).Select(layer => layer.FullName).ToArray();
        }

        /// <summary>
        /// Runs the action on the stored item while it stays in the dictionary. A null name returns
        /// false, because ConcurrentDictionary.TryGetValue would throw on a null key. The item can
        /// still be replaced and disposed by another thread while the action runs.
        /// </summary>
        public bool UseLayerItem(string fullName, Action<LayerItem> action)
        {
            if (fullName != null && _layerItems.TryGetValue(fullName, out LayerItem value))
            {
                action.Invoke(value);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a fault of -1 on an empty library, -101 on cancellation and -999 on any
        /// exception. If no board match qualifies, it returns a result with Success false, code -1
        /// and "NoBoardMatch", still carrying the partial ClassifySampleResult.
        /// </summary>
        public ActionResultValue<ClassifySampleResult> ClassifySample(IBitmapData dtSample, int thresh, IOcrProvider ocrProvider, bool useOcr, CopperLayerColor? overrideColor, CancellationToken cancellationToken)
        {
            if (_layerItems.Count < 1)
                return ActionResultValue<ClassifySampleResult>.CreateFault(-1, "NoItems", null);
            // A resized copy is made only when a ratio differs from 1 by more than 1e-5. In that
            // case the flag also tells the finally block to dispose the copy; the caller's bitmap
            // is never disposed.
            bool rescaled = Math.Abs(ScaleRatioX - 1f) > 1E-05 || Math.Abs(ScaleRatioY - 1f) > 1E-05;
            IBitmapData dtSampleAdjust = rescaled ? Processor.CvResize(dtSample, ScaleRatioX, ScaleRatioY) : dtSample;
            try
            {
                using ColorExtractContext colorExtractContext = new(dtSampleAdjust, thresh, overrideColor, RemoveVerLine);

                ClassifySampleResult res = new ClassifySampleResult();
                //统一的搜集材料项目，以免重复取值
                LayerItem[] items = _layerItems.Values.OrderBy(d => d.LayerColor).ToArray();
                res.TotalLayers = items.Length;
                res.NumberOfItems2Adjust = NumberOfItems2Adjust;
                res.OutboxTuningAcc = OutboxTuningAcc;
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Restart();

                CoefMatchResult[] coef_matches;

                // With only one layer there is nothing to rank, so correlation is skipped and a
                // fixed rate of 0.999999 is used. That rate passes MinCoefMatchRate for any
                // setting up to that value.
                if (items.Length == 1)
                {
                    coef_matches = new CoefMatchResult[items.Length];
                    for (int i = 0; i < items.Length; i++)
                    {
                        LayerItem layerItem = items[i];
                        coef_matches[i] = new CoefMatchResult(layerItem.FullName, 0.999999f);
                    }
                    stopwatch.Stop();
                    res.SetCoefMatchResult(coef_matches, stopwatch.Elapsed);
                }
                else
                {
                    coef_matches = CoefMatchResults(items, colorExtractContext, cancellationToken);
                    stopwatch.Stop();
                    res.SetCoefMatchResult(coef_matches, stopwatch.Elapsed);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return ActionResultValue<ClassifySampleResult>.CreateFault(-101, "CancellationRequested", null);
                }
                stopwatch.Restart();

                // SortedList rejects duplicate keys, so ties are nudged below. The BoardMatchRate,
                // or 1.0 for an OCR-confirmed match, is the sort key.
                SortedList<float, BoardMatchResult> board_matches = new SortedList<float, BoardMatchResult>(DefaultComparer<float>.Desc);
                // Candidates scoring below half of the first correlation rate end the fine pass.
                // For example, with a first rate of 0.92 the limit is 0.46.
                float rateLimitValue = coef_matches.Length > 0 ? coef_matches[0].CoefMatchRate / 2 : 0f;
                int bestIndex = -1;
                float maxValue = 0.0f;
                /*获取细匹配的内容,并分析出合格的*/
                for (int i = 0; i < Math.Min(res.CoefMatchResult.Count, NumberOfItems2Adjust); i++)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return ActionResultValue<ClassifySampleResult>.CreateFault(-101, "CancellationRequested", null);
                    }
                    CoefMatchResult coef_match = res.CoefMatchResult[i];
                    if (coef_match.CoefMatchRate < this.MinCoefMatchRate)
                        break;
                    if (coef_match.CoefMatchRate < rateLimitValue)
                        break;

                    // The offset is half the size lost by rescaling, which re-centres the outline
                    // on the original image. For example, a 1000-pixel-wide sample at ScaleRatioX
                    // 0.9 becomes 900 pixels wide, giving X = 50.
                    PointF offsetXY = new PointF
                    {
                        X = (dtSample.Width - dtSampleAdjust.Width) / 2f,
                        Y = (dtSample.Height - dtSampleAdjust.Height) / 2f
                    };
                    // The indexer throws if the layer was removed after the snapshot was taken;
                    // the outer catch turns that into a -999 result.
                    LayerItem layerItem = _layerItems[coef_match.FullName];

                    ActionResultValue<BoardMatchResult> actionResult = BoardMatches(layerItem, colorExtractContext, offsetXY, cancellationToken, ocrProvider, useOcr, dtSampleAdjust);
                    if (!actionResult.Success)
                    {
                        LoggerHelper.Default.Error($"Next->BoardMatches Error | {actionResult.Message}");
                        // A failing candidate is logged and skipped, so one bad layer does not
                        // abort the classification.
                        continue;
                    }
                    BoardMatchResult board_match = actionResult.Data;
                    //肯定匹配的优先
                    float sortKey = board_match.OcrMatched ? 1.0f : board_match.BoardMatchRate;
                    // bestIndex records the position in the correlation ranking of the best fine
                    // match, before any tie nudging. It stays -1 if nothing qualified.
                    if (sortKey > maxValue)
                    {
                        maxValue = sortKey;
                        bestIndex = i;
                    }
                    // Ties are shifted down by 0.00001 until the key is free. For example, two
                    // matches at 0.95 become 0.95 and 0.94999.
                    while (board_matches.ContainsKey(sortKey))
                        sortKey -= 0.00001f;
                    board_matches.Add(sortKey, board_match);
                    if (board_match.OcrMatched)
                    {
                        break;
                    }
                }
                stopwatch.Stop();
                //找出合适的
                res.CoefIndex = bestIndex;
                // When several board matches are almost equal, the label score decides. Matches
                // within LabelSortDiff of the first BoardMatchRate are re-sorted by
                // LabelMatchRate, and the rest keep their order after them.
                if (board_matches.Count > 1 && EnableLabelSort)
                {
                    SortedList<float, BoardMatchResult> label_matches = new SortedList<float, BoardMatchResult>(DefaultComparer<float>.Desc);
                    IList<BoardMatchResult> bml = board_matches.Values;
                    float max_match_rate = bml[0].BoardMatchRate;
                    label_matches.Add(bml[0].LabelMatchRate, bml[0]);
                    int n;
                    // For example, with rates 0.950, 0.948 and 0.940 and LabelSortDiff 0.0025, the
                    // second is within 0.002 and joins the label sort. The third differs by 0.010
                    // and stops the loop, leaving n = 2.
                    for (n = 1; n < bml.Count; n++)
                    {
                        BoardMatchResult bm = bml[n];
                        if (max_match_rate - bm.BoardMatchRate > this.LabelSortDiff)
                        {
                            break;
                        }
                        float sortKey = bm.LabelMatchRate;
                        while (label_matches.ContainsKey(sortKey))
                            sortKey -= 0.00001f;
                        label_matches.Add(sortKey, bm);
                    }
                    List<BoardMatchResult> ret=new List<BoardMatchResult>(bml.Count);
                    ret.AddRange(label_matches.Values);
                    // n is the first index not taken into the label sort, so Skip(n) appends
                    // exactly the remaining board matches without duplicates.
                    ret.AddRange(board_matches.Values.Skip(n));
                    res.SetBoardMatchResult(ret,stopwatch.Elapsed);
                }
                else
                {
                    res.SetBoardMatchResult(board_matches.Values,stopwatch.Elapsed);
                }
                if (res.Success)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return ActionResultValue<ClassifySampleResult>.CreateFault(-101, "CancellationRequested", null);
                    }
                    // Looks up the chosen layer again by name to read its colour for the
                    // brightness step.
                    LayerItem layer = _layerItems[res.FullName];
                    // The immediately invoked lambda lets an early return skip only the brightness
                    // step, so a disposed layer still yields a successful classification.
                    new Action(() =>
                    {
                        if (layer.IsDisposed)
                            return;
                        CopperLayerColor color = layer.LayerColor;
                        int channelIndex = -1;
                        // A channel is chosen only when exactly one of V1..V3 is positive. For
                        // example, colour (0, 200, 0) selects channel 1. Mixed colours leave
                        // BoardDarkness and BoardBrightness unset.
                        if (color.V1 > 0 && color.V2 == 0 && color.V3 == 0)
                            channelIndex = 0;
                        if (color.V1 == 0 && color.V2 > 0 && color.V3 == 0)
                            channelIndex = 1;
                        if (color.V1 == 0 && color.V2 == 0 && color.V3 > 0)
                            channelIndex = 2;
                        if (channelIndex > -1)
                        {
                            using LeBaiTu.Imaging.BitmapData gray = ChannelExtract.CvExtractChannel(dtSample, channelIndex);
                            using IBitmapData boardSubImage = Tools.getSubGray(gray, res.OutBoxThumbnail, res.OutBoxAngle);

                            Tools.GetBrightDark(boardSubImage, out int darkness, out int brightness);
                            res.BoardDarkness = darkness;
                            res.BoardBrightness = brightness;
                        }
                    })();
                }
                return res.Success ? new ActionResultValue<ClassifySampleResult>(res) : new ActionResultValue<ClassifySampleResult>(res, false, -1, "NoBoardMatch");
            }
            catch (Exception ex)
            {
                return new ActionResultValue<ClassifySampleResult>(-999, ex.Message, ex);
            }
            finally
            {
                // Only the resized copy created above is disposed. When no rescale happened,
                // dtSampleAdjust is the caller's image and must stay alive.
                if (rescaled)
                    dtSampleAdjust.Dispose();
            }            
        }
        /// <summary>
        /// Matches the sample against one named layer only, at the given rotation, and reports a
        /// single board match. It uses the layer's own PromotePrecise without OutboxTuningAcc.
        /// </summary>
        public ActionResultValue<ClassifySampleResult> SpecifySample(IBitmapData dtSample, int thresh, string fullName, SpecifiedRotation rotation, CopperLayerColor? overrideColor, CancellationToken cancellationToken)
        {
            ClassifySampleResult result = new ClassifySampleResult();
            if (!_layerItems.TryGetValue(fullName, out LayerItem layerItem))
                return ActionResultValue<ClassifySampleResult>.CreateFault(-1, "资料不存在");
            // Same rescale rule as ClassifySample: the copy exists only when a ratio differs from
            // 1, and the finally block disposes only that copy.
            bool rescaled = Math.Abs(ScaleRatioX - 1f) > 1E-05 || Math.Abs(ScaleRatioY - 1f) > 1E-05;
            IBitmapData dtSampleAdjust = rescaled ? Processor.CvResize(dtSample, ScaleRatioX, ScaleRatioY) : dtSample;
            try
            {
                PointF offsetXY = new PointF
                {
                    X = (dtSample.Width - dtSampleAdjust.Width) / 2f,
                    Y = (dtSample.Height - dtSampleAdjust.Height) / 2f
                };

                // The context is scoped inside the delegate, so it is released before the result
                // is wrapped. Any failure from BoardMatchWithRotation is passed through unchanged.
                Func<ActionResultValue> action = () =>
                {
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    using (ColorExtractContext colorExtractContext = new(dtSampleAdjust, thresh, overrideColor, RemoveVerLine))
                    {
                        ActionResultValue<BoardMatchResult[]> actionResult = BoardMatchWithRotation(layerItem, colorExtractContext, layerItem.PromotePrecise, offsetXY, rotation, cancellationToken);
                        if (!actionResult.Success)
                            return actionResult;
                        // With Auto rotation, element 0 is the leading rotation. With a fixed
                        // rotation it is the only element.
                        result.SetBoardMatchResult(new BoardMatchResult[] { actionResult.Data[0] }, stopwatch.Elapsed);
                    }
                    stopwatch.Stop();
                    return ActionResultValue.OK;
                };
                ActionResultValue matchResult = action.Invoke();
                return matchResult.Success ? new ActionResultValue<ClassifySampleResult>(result) : new ActionResultValue<ClassifySampleResult>(matchResult);
            }
            catch (Exception ex)
            {
                return new ActionResultValue<ClassifySampleResult>(-999, ex.Message, ex);
            }
            finally
            {
                if (rescaled)
                    dtSampleAdjust?.Dispose();
            }           
        }
        #region 算法
        /// <summary>
        /// Runs a shrinking tournament over the scale levels. At each level every surviving layer
        /// is correlated in parallel, and only layers scoring at least CoefKickRate times that
        /// level's best score go on. The returned array holds the survivors of the last level
        /// completed, ordered by the Desc comparer.
        /// </summary>
        private CoefMatchResult[] CoefMatchResults(LayerItem[] layerItems, ColorExtractContext colorExtractContext, CancellationToken cancellationToken)
        {
            ParallelOptions parallelOptions = new ParallelOptions()
            {
                MaxDegreeOfParallelism = CoefParallelism > 0 ? CoefParallelism : -1,
                CancellationToken = cancellationToken
            };
            SortedList<double, CoefMatchResult> coef_matches = new SortedList<double, CoefMatchResult>(DefaultComparer<double>.Desc);
            List<LayerItem> survivors = new List<LayerItem>(layerItems);
            List<Tuple<CoefMatchResult, LayerItem>> temp_coef_matches = new List<Tuple<CoefMatchResult, LayerItem>>();
            // With a single scale level the multiplier is 0, so every score above 1e-4 survives
            // the one pass.
            float coefRate = _scaleLevels.Length > 1 ? CoefKickRate : 0f;
            foreach (int scaleLevel in _scaleLevels)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                // Cancellation throws OperationCanceledException from Parallel.ForEach before
                // survivors and coef_matches are reset. The previous level's survivors are therefore
                // kept as the result, and the loop then ends at its next check.
                try
                {
                    float maxCoefMatchRate = 0.0f;
                    temp_coef_matches.Clear();
                    Parallel.ForEach(survivors, parallelOptions, layerItem =>
                    {
                        if (cancellationToken.IsCancellationRequested)
                            return;
                        ActionResultValue<CoefMatchResult> actionResult = CoefMatch(layerItem, colorExtractContext, scaleLevel);
                        if (!actionResult.Success)
                            return;
                        CoefMatchResult coef_match = actionResult.Data;
                        float v = coef_match.CoefMatchRate;
                        // Scores below 1e-4 are treated as no match and dropped from this and
                        // every later level.
                        if (v < 1e-4f)
                            return;
                        // The lock guards both the shared list and the running maximum, since
                        // parallel workers update both.
                        lock (temp_coef_matches)
                        {
                            if (v > maxCoefMatchRate)
                                maxCoefMatchRate = v;
                            temp_coef_matches.Add(new Tuple<CoefMatchResult, LayerItem>(coef_match, layerItem));
                        }
                    });
                    survivors.Clear();
                    coef_matches.Clear();
                    // For example, a best score of 0.95 with CoefKickRate 0.88 gives a cut of
                    // 0.836, so a layer at 0.80 is not correlated at the next level.
                    float cutMatchRate = maxCoefMatchRate * coefRate;
                    foreach (var tuple in temp_coef_matches)
                    {
                        CoefMatchResult coef_match = tuple.Item1;
                        if (coef_match.CoefMatchRate < cutMatchRate)
                            continue;
                        survivors.Add(tuple.Item2);

                        // Ties are shifted upward here, unlike the downward shift in
                        // ClassifySample. Either way, SortedList gets a unique key.
                        var sortKey = coef_match.CoefMatchRate;
                        while (coef_matches.ContainsKey(sortKey))
                            sortKey += 0.00001f;
                        coef_matches.Add(sortKey, coef_match);
                    }
                }
                catch (OperationCanceledException)
                {
                }
            }
            return coef_matches.Select(d => d.Value).ToArray();
        }
        /// <summary>
        /// Finds the sample outline for the layer's colour and refines it against the reference
        /// outline. With Auto it tries all four right-angle rotations and returns the two best;
        /// otherwise it tries only the requested one.
        /// </summary>
        private ActionResultValue<BoardMatchResult[]> BoardMatchWithRotation(LayerItem layerItem, ColorExtractContext colorExtractContext, int promotePrecise, PointF offsetXY, SpecifiedRotation rotation, CancellationToken cancellationToken)
        {
            if (layerItem.IsDisposed)
                return ActionResultValue<BoardMatchResult[]>.CreateFault(-99, "Disposed");
            ActionResultValue<OutBox> outBoxRes = colorExtractContext.GetOutBox(layerItem.LayerColor);
            if (!outBoxRes.Success)
            {
                LoggerHelper.Default.Error($"BoardMatchWithRotation->GetOutBox->Error {outBoxRes.Message}");
                return new ActionResultValue<BoardMatchResult[]>(outBoxRes);
            }
            else
            {
                Rectangle outBox = outBoxRes.Data.ROI;
                float angle = outBoxRes.Data.Angle;
                int referenceShortSide = Math.Min(layerItem.OutBoxThumbnail.Width, layerItem.OutBoxThumbnail.Height);
                int sampleShortSide = Math.Min(outBox.Width, outBox.Height);
                // Rejects outlines whose short side is under half the reference's. For example, a
                // reference short side of 400 needs at least 200 in the sample.
                if (sampleShortSide < referenceShortSide / 2)
                    return ActionResultValue<BoardMatchResult[]>.CreateFault(-1, "outbox size is too small.");
                int[] angleArray = { 0, 90, 180, 270 };
                if (rotation == SpecifiedRotation.Auto)
                {
                    SortedList<float, int> rotationRanking = new SortedList<float, int>(DefaultComparer<float>.Desc);
                    BoardMatchResult[] rotationResults = new BoardMatchResult[angleArray.Length];
                    for (int i = 0; i < angleArray.Length; i++)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            return ActionResultValue<BoardMatchResult[]>.CreateFault(-101, "CancellationRequested");
                        float candidateAngle = angle + angleArray[i];
                        Rectangle candidateRect;
                        switch (i)
                        {
                            case 1:
                            case 3:
                                // For 90° and 270° the box keeps its centre and swaps width and
                                // height. For example, (100, 50, 400, 200) with centre (300, 150)
                                // becomes (200, -50, 200, 400).
                                candidateRect = new Rectangle((int)(outBox.X + (outBox.Width / 2f) - (outBox.Height / 2f)), (int)(outBox.Y + (outBox.Height / 2f) - (outBox.Width / 2f)), outBox.Height, outBox.Width);
                                break;
                            default:
                                candidateRect = outBox;
                                break;
                        }
                        ActionResultValue<BoardMatchResult> actionResult = OutboxTuning(layerItem, candidateRect, candidateAngle, colorExtractContext, promotePrecise);
                        // A failure at any one angle aborts the whole Auto search rather than
                        // skipping that angle.
                        if (!actionResult.Success)
                            return ActionResultValue<BoardMatchResult[]>.CreateFault(actionResult.Code, actionResult.Message, actionResult.Exception);
                        rotationResults[i] = actionResult.Data;
                        // The rescale offset is added to the refined outline here and in the
                        // fixed-rotation branch, so both return it in original coordinates.
                        rotationResults[i].OutBox = new Rectangle((int)Math.Round(rotationResults[i].OutBox.X + offsetXY.X), (int)Math.Round(rotationResults[i].OutBox.Y + offsetXY.Y), rotationResults[i].OutBox.Width, rotationResults[i].OutBox.Height);
                        float sortKey = rotationResults[i].BoardMatchRate;
                        while (rotationRanking.ContainsKey(sortKey))
                            sortKey += 0.00001f;
                        rotationRanking.Add(sortKey, i);
                    }
                    // Returns the two highest-rated rotations. BoardMatches compares them to
                    // decide whether a label check is needed to separate them.
                    return ActionResultValue<BoardMatchResult[]>.CreateSuccess(new BoardMatchResult[] { rotationResults[rotationRanking.Values[0]], rotationResults[rotationRanking.Values[1]] });
                }
                else
                {
                    if (cancellationToken.IsCancellationRequested)
                        return ActionResultValue<BoardMatchResult[]>.CreateFault(-101, "CancellationRequested");
                    // The enum's numeric value minus one indexes angleArray, so value 1 selects 0°
                    // and value 4 selects 270°.
                    int index = (int)rotation - 1;
                    float candidateAngle = angle + angleArray[index];
                    Rectangle candidateRect;
                    switch (index)
                    {
                        case 0:
                        case 2:
                            candidateRect = outBox;
                            break;
                        case 1:
                        case 3:
                            candidateRect = new Rectangle((int)(outBox.X + (outBox.Width / 2f) - (outBox.Height / 2f)), (int)(outBox.Y + (outBox.Height / 2f) - (outBox.Width / 2f)), outBox.Height, outBox.Width);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(rotation), $"{rotation}");
                    }
                    ActionResultValue<BoardMatchResult> actionResult = OutboxTuning(layerItem, candidateRect, candidateAngle, colorExtractContext, promotePrecise);
                    if (actionResult.Success)
                        actionResult.Data.OutBox = new Rectangle((int)Math.Round(actionResult.Data.OutBox.X + offsetXY.X), (int)Math.Round(actionResult.Data.OutBox.Y + offsetXY.Y), actionResult.Data.OutBox.Width, actionResult.Data.OutBox.Height);
                    return !actionResult.Success ? ActionResultValue<BoardMatchResult[]>.CreateFault(actionResult.Code, actionResult.Message, actionResult.Exception) : ActionResultValue<BoardMatchResult[]>.CreateSuccess(new BoardMatchResult[] { actionResult.Data });
                }
            }
        }
        /// <summary>
        /// Refines the outline for one candidate layer and, when OCR is enabled, uses the label to
        /// choose between the two best rotations or to confirm the layer outright.
        /// </summary>
        private ActionResultValue<BoardMatchResult> BoardMatches(LayerItem layerItem, ColorExtractContext colorExtractContext, PointF offsetXY, CancellationToken cancellationToken, IOcrProvider ocrProvider, bool useOcr,IBitmapData dtSampleAdjust)
        {
            // For example, a layer PromotePrecise of 3 with OutboxTuningAcc 1 gives 2.
            int promotePrecise = -OutboxTuningAcc + layerItem.PromotePrecise;
            ActionResultValue<BoardMatchResult[]> matchResult = BoardMatchWithRotation(layerItem, colorExtractContext, promotePrecise, offsetXY, SpecifiedRotation.Auto, cancellationToken);
            if (!matchResult.Success)
                return ActionResultValue<BoardMatchResult>.CreateFault(matchResult.Code, matchResult.Message, matchResult.Exception);
            if (ocrProvider == null || !useOcr)
                return ActionResultValue<BoardMatchResult>.CreateSuccess(matchResult.Data[0]);

            int loopCount = 2;
            int validIndex = -1;
            float maxMatchRate = 0f;
            float rateDiff = Math.Abs(matchResult.Data[1].BoardMatchRate - matchResult.Data[0].BoardMatchRate);
            // The second rotation is only worth reading when the two rates are within
            // Rotation180Diff and the layer has a label region. For example, 0.930 against 0.928
            // differs by 0.002, which at the default of 0.0025 leads to reading both.
            if (rateDiff > this.Rotation180Diff || layerItem.LabelRect.IsEmpty)
                loopCount = 1;

            for (int i = 0; i < loopCount; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return ActionResultValue<BoardMatchResult>.CreateFault(-101, "CancellationRequested");
                }
                //获取料号区匹配结果
                ActionResultValue<BoardLabelOcrResult> labelResult = LabelOcr(layerItem, dtSampleAdjust, ocrProvider, matchResult.Data[i], offsetXY);
                // A failed label read leaves that rotation out of the label comparison without
                // ending the loop.
                if (!labelResult.Success)
                {
                    continue;
                }
                BoardLabelOcrResult ocrResult = labelResult.Data;
                var layerName = layerItem.FullName.ToUpper().Replace("_PANELA", string.Empty).Replace("_PANELB", string.Empty);
                matchResult.Data[i].LabelMatchRate = ocrResult.LabelMatchRate;
                if (!string.IsNullOrWhiteSpace(ocrResult.LabelText))
                {
                    var labelText = ocrResult.LabelText.ToUpper().Replace('O', '0').Replace("o", "0").Replace("I", "1").Replace("l", "1").Replace("i", "1");
                    var nameTokens = layerName.Replace('O', '0').Replace('o', '0').Replace("I", "1").Replace("i", "1").Split('/');
                    matchResult.Data[i].LabelText = labelText;
                    // Confirmation needs every token to appear somewhere in the normalised OCR
                    // text. For example, "XAB10 CD" contains both "AB10" and "CD", so the match is
                    // marked OcrMatched and returned at once.
                    if (Array.TrueForAll(nameTokens, d => labelText.Contains(d)))
                    {
                        matchResult.Data[i].OcrMatched = true;
                        return new ActionResultValue<BoardMatchResult>(matchResult.Data[i]);
                    }
                }
                // The first successful read is always taken. After that, a higher label score
                // replaces it, so the rotation with the best label match is chosen when no text
                // confirms.
                if (validIndex < 0 || ocrResult.LabelMatchRate > maxMatchRate)
                {
                    maxMatchRate = ocrResult.LabelMatchRate;
                    validIndex = i;
                }                
            }
            // If no label read succeeded, the leading rotation is returned, the same as with OCR
            // disabled.
            if (validIndex < 0)
                validIndex = 0;
            return new ActionResultValue<BoardMatchResult>(matchResult.Data[validIndex]);
        }

        /// <summary>
        /// Maps the layer's label region into the rescaled sample using the match's outline (less the
        /// rescale offset) and angle, crops it, scores it against the stored label image, and passes
        /// the crop to OCR. The score and any recognised text are returned.
        /// </summary>
        private ActionResultValue<BoardLabelOcrResult> LabelOcr(LayerItem layerItem, IBitmapData dtSample, IOcrProvider ocrProvider, BoardMatchResult boardMatchResult, PointF offsetXY)
        {
            if (layerItem.IsDisposed)
                return ActionResultValue<BoardLabelOcrResult>.CreateFault(-99, "Disposed");
            if (layerItem.LabelRect is { Width: < 1 } or { Height: < 1 })
                return ActionResultValue<BoardLabelOcrResult>.CreateFault(-3, "无效的料号区");
            // Labels under 15 pixels on either side are refused.
            if (Math.Min(layerItem.LabelRect.Width, layerItem.LabelRect.Height) < 15)
                return ActionResultValue<BoardLabelOcrResult>.CreateFault(-4, "料号区尺寸过小");
            //旋转后的mark点source大小
            LeBaiTu.Imaging.BitmapData labelImage = layerItem.LabelImage;

            Rectangle sampleOutBox = boardMatchResult.OutBox;
            sampleOutBox.Offset(-(int)Math.Round(offsetXY.X), -(int)Math.Round(offsetXY.Y));
            OutBox labelBox = layerItem.GetLabelRectInSample(sampleOutBox, boardMatchResult.OutBoxAngle);
            Rectangle labelRect = labelBox.ROI;
            // For example, a label ROI of (500, 300, 120, 40) becomes (350, 150, 420, 340) before
            // it is clipped to the image bounds.
            labelRect.Inflate(150, 150);//扩大切割区域，以免切到字符
            labelRect.Intersect(dtSample.GetRectangle());
            // After clipping at an image edge, the crop can become smaller than the template and
            // is rejected.
            if (labelRect.Width < labelImage.Width || labelRect.Height < labelImage.Height)//确保切出来的区域比MarkPoint大，否则匹配会出错
                return ActionResultValue<BoardLabelOcrResult>.CreateFault(-5, "ROI范围错误");
            //用ROI从大图中切出需要识别的区域
            using Bitmap sampleSubImage = GetSubGray(dtSample, labelRect, labelBox.Angle);

            float mark_match = Tools.findMarkDetail(sampleSubImage, labelImage.Scan0, labelImage.Width, labelImage.Stride, labelImage.Height, out PointF nearWorst, 1, layerItem.LabelMask != Rectangle.Empty);
            // A label-image score below 0.25 means the label region was not found, so OCR is
            // skipped.
            if (mark_match < 0.25f)
                return ActionResultValue<BoardLabelOcrResult>.CreateFault(-4, "FindMarkMatchLow");

            using GDIBitmapAdapter imageHelper = BitmapHelper.CreateAdapter(sampleSubImage);
            ActionResultValue<IOcrResult> ocr_result = ocrProvider.Detect(imageHelper);

            // A missing OCR result gives empty text. The label score is still reported, so
            // BoardMatches can rank by it.
            return new ActionResultValue<BoardLabelOcrResult>(new BoardLabelOcrResult() { LabelMatchRate = mark_match, LabelText = ocr_result.Data?.Text ?? string.Empty });
        }

        /// <summary>
        /// Refines one candidate outline and angle of the sample against the layer's
        /// full-resolution reference through the native call. The returned value becomes the
        /// BoardMatchRate.
        /// </summary>
        private ActionResultValue<BoardMatchResult> OutboxTuning(LayerItem layerItem, Rectangle outbox, float angle, ColorExtractContext colorExtractContext, int promotePrecise)
        {
            if (layerItem.IsDisposed)
                return ActionResultValue<BoardMatchResult>.CreateFault(-99, "Disposed");
            ActionResultValue<IBitmapData> sampleRes = colorExtractContext.GetSampleGray(layerItem.LayerColor);
            if (!sampleRes.Success)
                return new ActionResultValue<BoardMatchResult>(sampleRes);
            IBitmapData sample = sampleRes.Data;
            // The box and angle go in as a mutable array and a ref parameter so the native call
            // can refine them; the result is built from their values after the call.
            int[] sampleOutBox = new int[] {
                outbox.X,
                outbox.Y,
                outbox.Width,
                outbox.Height
            };
            int[] refOutBox = new int[] {
                layerItem.OutBoxThumbnail.X,
                layerItem.OutBoxThumbnail.Y,
                layerItem.OutBoxThumbnail.Width,
                layerItem.OutBoxThumbnail.Height
            };
            float diffLevel = DllInvoke.adjustOutBoxOfSampleDll(sample.Scan0, sample.Width, sample.Stride,
                sample.Height, sampleOutBox, ref angle, layerItem.ThumbGray8.Scan0,
                layerItem.ThumbGray8.Width, layerItem.ThumbGray8.Stride, layerItem.ThumbGray8.Height,
                refOutBox, layerItem.OutBoxAngle, promotePrecise, layerItem.MarginWidth, UseCuda);
            return new ActionResultValue<BoardMatchResult>(new BoardMatchResult(layerItem, diffLevel, new Rectangle(sampleOutBox[0], sampleOutBox[1], sampleOutBox[2], sampleOutBox[3]), angle));
        }
        /// <summary>
        /// BGR_8U images go through the DIB cropping path, which is not given a stride. Other
        /// formats use the grayscale path with the image's stride.
        /// </summary>
        private Bitmap GetSubGray(IBitmapData grayOrDib, Rectangle rect, float angle)
        {
            if (grayOrDib.PixelFormat == PixelFormatInfo.BGR_8U)
                return Tools.getSubGrayFromDIB(grayOrDib.Scan0, grayOrDib.Width, grayOrDib.Height, rect, angle);
            else
                return Tools.getSubGray(grayOrDib.Scan0, grayOrDib.Width, grayOrDib.Stride, grayOrDib.Height, rect, angle);
        }

        /// <summary>
        /// Scores the sample's gray image for the layer's colour against the layer thumbnail at one
        /// scale level.
        /// </summary>
        private ActionResultValue<CoefMatchResult> CoefMatch(LayerItem layerItem, ColorExtractContext colorExtractContext, int scale)
        {//要计算块的比例大小，用于切割图片。
            if (layerItem.IsDisposed)
                return ActionResultValue<CoefMatchResult>.CreateFault(-99, "Disposed");
            IBitmapData thumbnail = layerItem.GetThumbnail(scale);
            // The reference outline is scaled down by integer division to thumbnail coordinates.
            // For example, (400, 200, 1000, 600) at scale 4 becomes (100, 50, 250, 150).
            int[] thumbOutBox = new int[4]
            {
                layerItem.OutBoxThumbnail.X / scale,
                layerItem.OutBoxThumbnail.Y/scale,
                layerItem.OutBoxThumbnail.Width/scale,
                layerItem.OutBoxThumbnail.Height/scale,
            };
            ActionResultValue<IBitmapData> sampleGrayRes = colorExtractContext.GetSampleGray(layerItem.LayerColor);
            if (!sampleGrayRes.Success)
                return new ActionResultValue<CoefMatchResult>(sampleGrayRes);
            IBitmapData sampleGray = sampleGrayRes.Data;
            float coef = DllInvoke.getMatchCoefDll(sampleGray.Scan0, sampleGray.Width, sampleGray.Stride, sampleGray.Height,
                thumbnail.Scan0, thumbnail.Width, thumbnail.Stride, thumbnail.Height,
                thumbOutBox, layerItem.OutBoxAngle, scale, 1);
            // A score of exactly 1 is treated as an error result of the native call, so that layer
            // drops out of this level.
            return coef == 1f ? ActionResultValue<CoefMatchResult>.CreateFault(-1, "错误") : (new ActionResultValue<CoefMatchResult>(new CoefMatchResult(layerItem.FullName, coef)));
        }
        #endregion
        /// <summary>
        /// Clears the library, disposing every stored layer.
        /// </summary>
        public void Dispose()
        {
            Clear();
        }
    }
}
