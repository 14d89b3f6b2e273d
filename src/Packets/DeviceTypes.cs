using System.ComponentModel;

using Helpers.Enums;

namespace LANTAVEX.Common.Packets
{
    /// <summary>
    /// Типы устройств, которые можно встретить
    /// в АПК «СОЛО».
    /// </summary>
    public enum DeviceTypes : ushort
    {
        /// <summary>
        /// Value 0 is Unknown, so a default or unset DeviceTypes reads as unknown.
        /// </summary>
        [Description("Неизвестное устройство")]
        Unknown                     = 0,            // Неизвестное устройство

        /* IntCurrentLoopUnit */
        [Description("4-20 мА")]
        CurrentLoop                 = 1,            // 4-20 мА

        /* MDPS_3_Unit */
        [Description("МДПС-3")]
        MDPS_3                      = 2,            // МДПС-3

        /* DPS_7V_Unit */
        [Description("ДПС-7В")]
        DPS_7V                      = 3,            // ДПС-7В

        /* DPS_9A_Unit */
        [Description("ДПС-9А")]
        [FullDescription("ДПС-9А (4-20 мА)")]
        DPS_9A_CurrentLoop          = 4,            // ДПС-9А - 4-20 мА

        /* SKG_1_Unit */
        [Description("СКГ-1")]
        [FullDescription("СКГ-1 (4-20 мА)")]
        SKG_1_CurrentLoop           = 5,            // СКГ-1 - 4-20 мА

        /* MDPS_3_Unit_CurrentLoop */
        [Description("МДПС-3")]
        [FullDescription("МДПС-3 (4-20 мА)")]
        MDPS_3_CurrentLoop          = 6,            // МДПС-3 Устройство 4-20 мА

        /* DPS_7V_Unit_CurrentLoop */
        [Description("ДПС-7В")]
        [FullDescription("ДПС-7В (4-20 мА)")]
        DPS_7V_CurrentLoop          = 7,            // ДПС-7В Устройство 4-20 мА

        /* Sensor_Unit_CurrentLoop_Debug */
        [Description("Датчик-Тест")]
        [FullDescription("Датчик-Тест (4-20 мА)")]
        Sensor_CurrentLoop_Debug    = 8,            // Датчик-Тест - 4-20 мА

        /// <summary>
        /// Unlike its neighbours, no FullDescription is attached here.
        /// </summary>
        [Description("БПР-Тест")]
        BPR_2T_Debug                = 9,            // БПР-2Т Устройство Тестовое

        /* Ethernet_Unit_Debug */
        [Description("Сиг-р тестовый (сеть)")]
        Ethernet_Debug              = 10,          // Устройство Тестовое (сеть)

        /* UNIT_DISTANCE_METER_DEVICE */
        [Description("Измеритель расстояния")]
        DistanceMeter               = 11,           // УСТРОЙСТВО - ИЗМЕРИТЕЛЬ РАССТОЯНИЯ

        /* BPR_2T_Unit */
        [Description("БПР-2T")]
        BPR_2T                      = 0x103,        // БПР-2Т Устройство

        /* Storage_Unit */
        [Description("Флеш-память")]
        Storage                     = 0x104,        // Модуль Флеш-памяти
    }
}
