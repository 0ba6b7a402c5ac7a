/*
 * Describes a J1939 command through its identifier, split into the standard fields priority,
 * extended data page, data page, PDU format, PDU specific and source address, each paired with a
 * mask.
 */
using System;
using interaction_with_equipment.Equipment.Operation;

namespace interaction_with_equipment.Equipment.Protocol.J1939
{
    interface IJ1939Command
    {
        UInt32 ID { get; set; }
        UInt32 ID_Mask { get; set; }
        byte P { get; set; }
        bool EDP { get; set; }
        bool DP { get; set; }
        byte PF { get; set; }
        byte PS { get; set; }
        byte SA { get; set; }
        byte PMask { get; set; }
        bool EDPMask { get; set; }
        bool DPMask { get; set; }
        byte PFMask { get; set; }
        byte PSMask { get; set; }
        byte SAMask { get; set; }
        Int32 Timeout { get; set; } //Таймаут готовности ответа
        bool NoReqest { get; set; } //Признак отсутствия запроса(например команда перезагрузка)
        /// <summary>
        /// Takes the result code together with the received bytes.
        /// </summary>
        void FinishExecute(CodeError error, byte[] b);
        void Tic(); //Метод отсчёта времени до таймаута
    }
}
