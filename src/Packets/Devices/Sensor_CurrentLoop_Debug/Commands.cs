/*
 * Byte-sized line state codes and command codes for the debug current-loop sensor. Each line state
 * carries a Description attribute that holds its display text.
 */
using System.ComponentModel;


namespace LANTAVEX.Common.Packets.Devices.Sensor_CurrentLoop_Debug
{
    /// <summary>
    /// Состояния линии.
    /// </summary>
    public enum LineCodes : byte
    {
        /// <summary>
        /// Line codes are not contiguous: 0x04, 0x08, 0x0B, 0x0D and 0x0E have no member, and 0x00
        /// is unused. NoizeLevel3 sits at 0x09, apart from the other noise levels.
        /// </summary>
        [Description("ШУМ Уровень 0")]
        NoizeLevel0                 = 0x01,

        [Description("ШУМ Уровень 1")]
        NoizeLevel1                 = 0x02,

        [Description("ШУМ Уровень 2")]
        NoizeLevel2                 = 0x03,

        [Description("Контроль ДПС-7В")]
        DPS_7V_Control              = 0x05,

        [Description("22 Гц")]
        Line22Hz                    = 0x06,

        [Description("ОУ МДПС-3")]
        MDPS_3_Detection            = 0x07,

        [Description("ШУМ Уровень 3")]
        NoizeLevel3                 = 0x09,

        [Description("ОУ ДПС-7В")]
        DPS_7V_Detection            = 0x0A,

        [Description("Контроль МДПС-3")]
        MDPS_3_Control              = 0x0C,

        [Description("Ошибка")]
        Error                       = 0x0F,
    }

    /// <summary>
    /// Команды СОЛ-Тест
    /// </summary>
    public enum Commands : byte
    {
        /// <summary>
        /// Command codes run without gaps from 0x00 to 0x05, and each is sent as a single byte.
        /// </summary>
        SetStatus                   = 0x00,     // Установка состояний
        SetCurrentLoopAmperage      = 0x01,     // Задать параметры токовой петли
        EnableCommunication         = 0x02,     // Включить связь
        LineCode                    = 0x03,     // Состояния линии
        GetDigitalInputs            = 0x04,     // Запросить состояния цифровых входов
        DigitalInputs               = 0x05,     // Состояния цифровых входов
    }
}
