/*
 * Sends one empty J1939 frame with priority 1, PF 0xEA and the block number as PS; it keeps no
 * state and never sets IsWork.
 */
using interaction_with_equipment.Equipment.Protocol.J1939;

namespace interaction_with_equipment.Equipment.Operation.J1939
{
    /// <summary>
    /// Сброс
    /// </summary>
    class ResetJ1939 : IOperation
    {
        // Implementing the IOperation interface
        public string Name { get; set; }
        public bool IsWork { get; set; } = false;
        public int PercentOfCompletion { get; }

        public ResetJ1939()
        {
            Operation.OperationList.Add(this);
        }

        public bool Start(int block)
        {
            // The result is whatever TxDataJ1939 returns, and no answer is awaited.
            uint ID = J1939Protocol.GetID(0x01, false, false, 0xEA, (byte)block, 0x00);
            byte[] TxData = new byte[0];
            return J1939Protocol.TxDataJ1939(ID, TxData, 0);
        }

        public void Stop()
        {
            if (IsWork)
            {
                IsWork = false;
            }
        }
    }
}
