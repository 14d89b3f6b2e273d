using System.ComponentModel;


namespace LANTAVEX.Common.Packets.Statuses
{
    /// <summary>
    /// Values are indicator codes, not a sequence; several modes are out of numeric order and Power
    /// is 0x3E8.
    /// </summary>
    public enum Bpr2TLeds
    {
        [Description("ПИТ")]
        Power               = 0x3E8,        // Питание (оранжевый)

        [Description("Флеш")]
        FlashBusy           = 0x1F,         // Флеш

        [Description("А/П")]
        Crash               = 0x0F,         // «А/П»

        [Description("ДАТ")]
        Sensor              = 0x0E,         // «ДАТ» (оранжевый)

        /// <summary>
        /// Only the 22 Hz indicator has code 0x01; codes must stay unique or lookup by value
        /// becomes ambiguous.
        /// </summary>
        [Description("22")]
        Led22Hz             = 0x01,         // Контроль обрыва линии

        /// <summary>
        /// Detection is 0x00, so a default Bpr2TLeds value means this indicator.
        /// </summary>
        [Description("ОУ")]
        Detection           = 0x00,         // ОУ (оранжевый)
        /// <summary>
        /// Detection2 is 0x10, away from the 0x00 to 0x0F block that most indicators use.
        /// </summary>
        [Description("ОУ2")]
        Detection2          = 0x10,         // ОУ №2 (оранжевый)

        [Description("С1")]
        Service1            = 0x0D,     // Тестовый сигнал С на приеме
        [Description("С2")]
        Service2            = 0x0C,     // Тестовый сигнал С2 на приеме

        [Description("Р1")]
        Mode1               = 0x0B,     // Тревога ПЭЛ 
        [Description("Р2")]
        Mode2               = 0x0A,     // Режим «ОХРАНА»
        /// <summary>
        /// Mode3 is 0x08 and Mode4 is 0x09 while the Р3 and Р4 labels go the other way round in
        /// number order.
        /// </summary>
        [Description("Р3")]
        Mode3               = 0x08,     // «СЕЙФ1» (сейф)
        [Description("Р4")]
        Mode4               = 0x09,     // Режим «Несанкционированный СЕЙФ»
        [Description("Р5")]
        Mode5               = 0x02,     // Режим «ПОВТОР»
        [Description("Р6")]
        Mode6               = 0x04,     // Режим «ВХОД» (индикатор входа) 
        [Description("Р7")]
        Mode7               = 0x03,     // Режим «РАБОТА»
        [Description("Р8")]
        Mode8               = 0x07,     // Режим «ВНИМАНИЕ»
        [Description("Р9")]
        Mode9               = 0x06,     // Режим «НЕИСПРАВНОСТЬ»
        [Description("Р10")]
        Mode10              = 0x05,     // Режим «НАРУШИТЕЛЬ»

        /// <summary>
        /// ModeButton is 0x1E, just below FlashBusy at 0x1F.
        /// </summary>
        [Description("Кнопка режим")]
        ModeButton          = 0x1E      // Кнопка режим
    }
}
