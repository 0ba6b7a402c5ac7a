/*
 * Declares the error codes for equipment exchanges and the interface an operation exposes for its
 * name, progress, busy state and stopping.
 */
namespace interaction_with_equipment.Equipment
{
    enum CodeError { NoneError, TimeOutError, CrcError, ComPortError, BusyError, Cancel }
}

namespace interaction_with_equipment.Equipment.Operation
{
    interface IOperation
    {
        string Name { get; set; }

        int PercentOfCompletion { get; }

        bool IsWork { get; }

        void Stop();
    }
}
