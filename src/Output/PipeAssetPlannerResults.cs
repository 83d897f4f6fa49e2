/*
 * Read-only pair of a FieldType and its numeric value, both fixed by the constructor and exposed
 * as one main score result.
 */
namespace Syrofen.Water.PipeRenewalPlanner.Calculations.Output
{
    public class PipeAssetPlannerResults : IMainScoreResults
    {
        private FieldType m_fieldType;
        private double m_value;

        public PipeAssetPlannerResults( FieldType fieldType, double value )
        {
            m_fieldType = fieldType;
            m_value = value;
        }

        public FieldType FieldType
        {
            get { return m_fieldType; }
        }

        public double Value
        {
            get 
            {
                return m_value;
            }
        }
    }
}
