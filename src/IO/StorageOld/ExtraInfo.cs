using LANTAVEX.Common.Packets.Common;
using LANTAVEX.Common.Packets.StorageData.SKG_1;
using Helpers.Enums;
using LANTAVEX.IO.Files.Proj.Markers;
using LANTAVEX.IO.Streams;
using LANTAVEX.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANTAVEX.Common.IO.StorageOld
{
	/// <summary>
	/// Per-section marker payload for the chart: time, work time, both algorithm states and device
	/// info.
	/// </summary>
	public class ExtraInfo:ISerializable,ITableMarker,IFilterableMarker
	{
		private DateTime? _time;

        private TimeSpan? _workTime;

        [SerializableField(0, CanBeSkiped = false)]  public int SectionIndex { get; internal set; }
        
		[SerializableField(1, CanBeSkiped = false)]  public long TimeTicks { get; internal set; }
        
		[SerializableField(2, CanBeSkiped = false)]  public long WorkTimeTicks { get; internal set; }

        /// <summary>
        /// Always exactly two states, for algorithms K1 and K2; IsLeak and the table assume both
        /// indices exist.
        /// </summary>
        [SerializableField(3, 2, CanBeSkiped = false)] public SKGAlgorithmState[] AlgorithmStates { get; internal set; }

        [SerializableField(4, CanBeSkiped = false)]  public ushort PointsCount { get; internal set; }

        [SerializableField(5, CanBeSkiped = false)]  public Info DeviceInfo { get; internal set; }

        /// <summary>
        /// TimeTicks is in DateTime binary form, while the constructor stores plain Ticks;
        /// FromBinary reads such a value back as an unspecified-kind time.
        /// </summary>
        public DateTime Time => _time ?? (_time = DateTime.FromBinary(TimeTicks)).Value;

        public TimeSpan WorkTime => _workTime ?? (_workTime = TimeSpan.FromTicks(WorkTimeTicks)).Value;
        
        public bool IsLeak => AlgorithmStates[0].IsLeak || AlgorithmStates[1].IsLeak;

		protected ExtraInfo()
		{

		}

        public ExtraInfo(SKGDataSection s)
        {
            SectionIndex = s.Metadata.Index;
            TimeTicks = s.Metadata.ShortDateTime.DateTime.Ticks;
            WorkTimeTicks = s.WorkTime.Ticks;
            AlgorithmStates = s.AlgorithmStates;
            PointsCount = s.Count;
            DeviceInfo = s.DeviceInfo;
        }

        public override string ToString()
        {
            return "Тип: " + DeviceInfo.DeviceType.GetDescription() + "\n" +
                    $"Серийный номер: {DeviceInfo.SerialNumber}\n" +
                    $"Дата сборки ПО: {DeviceInfo.BuildDateTime:yyyy.MM.dd HH:mm:ss}\n" +
                    "Ревизия: " + DeviceInfo.DeviceRevisionString + "\n\n" +
                    $"Индекс секции: {SectionIndex}\n" +
                    $"Время: {Time.ToLocalTime():yyyy.MM.dd HH:mm:ss}\n" +
                    $"Время работы: {WorkTime}\n" +
                    $"Кол-во точек: {PointsCount}\n\n" +
                    $"Алгоритм К1: {AlgorithmStates[0]}\n" +
                    $"CurrentPartsForQuotientLeak: {AlgorithmStates[0].CurrentPartsForQuotientLeak}\n" +
                    $"CountPartsLongQuotientLeak: {AlgorithmStates[0].CountPartsLongQuotientLeak}\n" +
                    $"CurrentBlocksForAverageLeak: {AlgorithmStates[0].CurrentBlocksForAverageLeak}\n" +
                    $"CountPartsLongAverageLeak: {AlgorithmStates[0].CountPartsLongAverageLeak}\n" +
                    $"AnswerLeak: {AlgorithmStates[0].AnswerLeak}\n\n" +
                    $"Алгоритм К2: {AlgorithmStates[1]}\n" +
                    $"CurrentPartsForQuotientLeak: {AlgorithmStates[1].CurrentPartsForQuotientLeak}\n" +
                    $"CountPartsLongQuotientLeak: {AlgorithmStates[1].CountPartsLongQuotientLeak}\n" +
                    $"CurrentBlocksForAverageLeak: {AlgorithmStates[1].CurrentBlocksForAverageLeak}\n" +
                    $"CountPartsLongAverageLeak: {AlgorithmStates[1].CountPartsLongAverageLeak}\n" +
                    $"AnswerLeak: {AlgorithmStates[1].AnswerLeak}";
        }

        public IList<Point<decimal,object>> Filter(IList<Point<decimal,object>> markers)
        {
            // An empty list yields a new empty list instead of indexing markers[0].
            if(!markers.Any()) return new List<Point<decimal, object>>();

            //Фильтрация расширений по AlgorithmStates с условием
            //так как фильтруем маркеры, нет смысла дальше смотреть маркеры после выхода из состояния утечки
            //если состояния обеих алгоритмов не поменялись то записываем только начало сериии там будет самый актульный срез данных
            //если одно состояние утечки так как обеих, так как второй алгоритм после сработки первого мог накопить утечку в ожидании утвержения первой
            //но потом если первый алгоритм выйдет из состояния утечки при постоянной утечке второго изменение состояни будет только у первого алгоритма
            // каждые n c записывается состояние при 0(будет равно состоянию до) или 1(после выхода из тревоги) , однако при пропадании утечки пропадает и тревога.
            var newMarkers = new List<Point<decimal, object>> { markers[0] };
            // Keeps the first marker and then only those whose algorithm states differ from the
            // previous one, or that follow an empty point, so a steady series reduces to its
            // start.
            for (int i = 1; i < markers.Count; i++)
            {
                var prevMarker = (ExtraInfo)markers[i-1].Y;
                var currentMarker = (ExtraInfo)markers[i].Y;

                var prevPoint = markers[i - 1];
                var currentPoint = markers[i];
                // States are compared through their string form, joined with ';', so equality
                // depends on the ToString of SKGAlgorithmState.
                if (!currentPoint.IsEmpty && (prevPoint.IsEmpty || string.Join(";", prevMarker.AlgorithmStates) != string.Join(";", currentMarker.AlgorithmStates)))
                    newMarkers.Add(currentPoint);
            }


            return newMarkers;
        }

        public IList<string> GetTableHeader()
        {
            return new[]{"Дата","Алгоритм К1","Алгоритм К2"};
        }

        public IList<object> GetTableValues()
        {
            return new object[]{Time,AlgorithmStates[0],AlgorithmStates[1]};
        }
    }
}
