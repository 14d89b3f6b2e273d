/*
 * Marker payloads for SKG sections. Each class takes the common section fields through its base
 * constructor and adds leak-algorithm state and the point count, then serves as a table row and as
 * a filter over marker lists. ExtraInfoV1 holds one state cast from SKGDataSectionV1, and
 * ExtraInfo holds a state array cast from SKGDataSection. Passing the other section type throws
 * InvalidCastException. Filter thins a marker list to the points where the state changes,
 * comparing states by their ToString text.
 */
using LANTAVEX.DataTypes;
using LANTAVEX.IO.Files.Proj.Markers;
using LANTAVEX.IO.Streams;
using LANTAVEX.Packets;
using LANTAVEX.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANTAVEX.Common.Packets.StorageData.SKG_1
{
    public class ExtraInfoV1 : Packets.StorageData.ExtraInfo, ITableMarker, IFilterableMarker
    {
        [SerializableField(0, 2, dimensional: true)]
        public SKGAlgorithmState AlgorithmStates { get; internal set; }

        [SerializableField(1, dimensional: true)]
        public ushort PointsCount { get; internal set; }

        public bool IsLeak => this.AlgorithmStates.IsLeak;

        protected ExtraInfoV1()
        { }

        public ExtraInfoV1(Section s) : base(s)
        {
            this.AlgorithmStates = ((SKGDataSectionV1)s).AlgorithmState;
            this.PointsCount     = ((SKGDataSectionV1)s).Count;
        }

        public override string ToString()
        {
            return base.ToString() +
                $"Кол-во точек: {this.PointsCount}\n\n" +
                $"Алгоритм К1: {this.AlgorithmStates}\n" +
                $"CurrentPartsForQuotientLeak: {this.AlgorithmStates.CurrentPartsForQuotientLeak}\n" +
                $"CountPartsLongQuotientLeak: {this.AlgorithmStates.CountPartsLongQuotientLeak}\n" +
                $"CurrentBlocksForAverageLeak: {this.AlgorithmStates.CurrentBlocksForAverageLeak}\n" +
                $"CountPartsLongAverageLeak: {this.AlgorithmStates.CountPartsLongAverageLeak}\n" +
                $"AnswerLeak: {this.AlgorithmStates.AnswerLeak}";
        }

        /// <summary>
        /// The first marker is always kept. A later non-empty marker is kept when the marker just
        /// before it is empty or shows different state text. The comparison is with the immediate
        /// predecessor, not the last kept marker. Example: states A, A, B, B (empty), B keep
        /// markers 0, 2 and 4.
        /// </summary>
        public IList<Point<decimal, object>> Filter(IList<Point<decimal, object>> markers)
        {
            if (!markers.Any())
                return new List<Point<decimal, object>>();

            var result = new List<Point<decimal, object>>
            {
                markers[0]
            };

            for (var i = 1; i < markers.Count; i++)
            {
                var xInfo     = (ExtraInfoV1)markers[i-1].Y;
                var yInfo     = (ExtraInfoV1)markers[i  ].Y;
                var xMarker   = markers[i-1];
                var yMarker   = markers[i  ];
                if (!yMarker.IsEmpty && (xMarker.IsEmpty || xInfo.AlgorithmStates.ToString() != yInfo.AlgorithmStates.ToString()))
                    result.Add(yMarker);
            }

            return result;
        }

        public IList<string> GetTableHeader()
        {
            // Column order must match GetTableValues: Time first, then the state.
            return new[] { "Дата", "Алгоритм К1" };
        }

        public IList<object> GetTableValues()
        {
            return new object[] { Time, this.AlgorithmStates };
        }

    }

    public class ExtraInfo : Packets.StorageData.ExtraInfo, ITableMarker, IFilterableMarker
    {
        [SerializableField(0, 2, dimensional: true)]
        public SKGAlgorithmState[] AlgorithmStates { get; internal set; }

        [SerializableField(1, dimensional: true)]
        public ushort PointsCount { get; internal set; }

        /// <summary>
        /// Reports a leak when either of the first two states flags one. The indexes assume
        /// AlgorithmStates holds at least two entries.
        /// </summary>
        public bool IsLeak => this.AlgorithmStates[0].IsLeak || this.AlgorithmStates[1].IsLeak;

        protected ExtraInfo()
        { }

        public ExtraInfo(Section s) : base(s)
        {
            this.AlgorithmStates = ((SKGDataSection)s).AlgorithmStates;
            this.PointsCount     = ((SKGDataSection)s).Count;
        }

        public override string ToString()
        {
            return base.ToString() +
                   $"Кол-во точек: {this.PointsCount}\n\n" +
                   $"Алгоритм К1: {this.AlgorithmStates[0]}\n" +
                   $"CurrentPartsForQuotientLeak: {this.AlgorithmStates[0].CurrentPartsForQuotientLeak}\n" +
                   $"CountPartsLongQuotientLeak: {this.AlgorithmStates[0].CountPartsLongQuotientLeak}\n" +
                   $"CurrentBlocksForAverageLeak: {this.AlgorithmStates[0].CurrentBlocksForAverageLeak}\n" +
                   $"CountPartsLongAverageLeak: {this.AlgorithmStates[0].CountPartsLongAverageLeak}\n" +
                   $"AnswerLeak: {this.AlgorithmStates[0].AnswerLeak}\n\n" +
                   $"Алгоритм К2: {this.AlgorithmStates[1]}\n" +
                   $"CurrentPartsForQuotientLeak: {this.AlgorithmStates[1].CurrentPartsForQuotientLeak}\n" +
                   $"CountPartsLongQuotientLeak: {this.AlgorithmStates[1].CountPartsLongQuotientLeak}\n" +
                   $"CurrentBlocksForAverageLeak: {this.AlgorithmStates[1].CurrentBlocksForAverageLeak}\n" +
                   $"CountPartsLongAverageLeak: {this.AlgorithmStates[1].CountPartsLongAverageLeak}\n" +
                   $"AnswerLeak: {this.AlgorithmStates[1].AnswerLeak}";
        }

        public IList<Point<decimal, object>> Filter(IList<Point<decimal, object>> markers)
        {
            if (!markers.Any())
                return new List<Point<decimal, object>>();

            var result = new List<Point<decimal, object>> {
                markers[0]
            };

            for (var i = 1; i < markers.Count; i++)
            {
                var xInfo = (ExtraInfo)markers[i - 1].Y;
                var yInfo = (ExtraInfo)markers[i].Y;
                var xMarker = markers[i - 1];
                var yMarker = markers[i];
                // The state lists count as different when any element's text differs or their
                // lengths differ.
                if (!yMarker.IsEmpty && (xMarker.IsEmpty || !xInfo.AlgorithmStates.Select(s => s.ToString()).SequenceEqual(yInfo.AlgorithmStates.Select(s => s.ToString()))))
                    result.Add(yMarker);
            }

            return result;
        }

        public IList<string> GetTableHeader()
        {
            // Header order matches GetTableValues: Time, state 0, state 1.
            return new[] { "Дата", "Алгоритм К1", "Алгоритм К2" };
        }

        public IList<object> GetTableValues()
        {
            return new object[] { Time, this.AlgorithmStates[0], this.AlgorithmStates[1] };
        }

    }
}
