/*
 * Carries one progress snapshot: a current-action caption plus the minimum, maximum and current
 * values for a progress bar, all set through the constructor.
 */
namespace HLClientUpdater
{
    public class ProgressData
    {
        public string m_CurrentAction;
        public int m_pb_Min;
        public int m_pb_Max;
        public int m_pb_Current;

        public ProgressData(string CurAction, int Min, int Max, int Cur)
        {
            m_CurrentAction = CurAction;
            m_pb_Min = Min;
            m_pb_Max = Max;
            m_pb_Current = Cur;
        }
    }
}
