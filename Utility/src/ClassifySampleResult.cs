/*
 * What ClassifySample and SpecifySample found: the correlation ranking, the board matches in
 * their final order, and the chosen board's outline and brightness. It succeeds when at least
 * one board matched; the first board match is the chosen one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Utility
{
    public sealed class ClassifySampleResult
    {
        public int TotalLayers { get; set; }
        public int NumberOfItems2Adjust { get; set; }
        public int OutboxTuningAcc { get; set; }
        public int CoefIndex { get; set; } = -1;
        public int BoardDarkness { get; set; } = -1;
        public int BoardBrightness { get; set; } = -1;
        public IReadOnlyList<CoefMatchResult> CoefMatchResult { get; private set; } = Array.Empty<CoefMatchResult>();
        public TimeSpan CoefMatchTime { get; private set; }
        public IReadOnlyList<BoardMatchResult> BoardMatchResult { get; private set; } = Array.Empty<BoardMatchResult>();
        public TimeSpan BoardMatchTime { get; private set; }

        public bool Success => BoardMatchResult.Count > 0;
        public string FullName => Success ? BoardMatchResult[0].FullName : null;
        public Rectangle OutBoxThumbnail => Success ? BoardMatchResult[0].OutBox : Rectangle.Empty;
        public float OutBoxAngle => Success ? BoardMatchResult[0].OutBoxAngle : 0f;

        public void SetCoefMatchResult(IEnumerable<CoefMatchResult> results, TimeSpan elapsed)
        {
            CoefMatchResult = results.ToArray();
            CoefMatchTime = elapsed;
        }

        public void SetBoardMatchResult(IEnumerable<BoardMatchResult> results, TimeSpan elapsed)
        {
            BoardMatchResult = results.ToArray();
            BoardMatchTime = elapsed;
        }
    }
}
