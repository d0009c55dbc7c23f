/*
 * Records a concern with two integer volatility scores and a rationale; strings default to empty
 * and scores to zero.
 */
namespace Contracts.Domain.Logic.TaskPlanning
{
    public class VolatilityAssessment
    {
        // why we are making this assessment
        public string Concern { get; set; } = string.Empty;

        public int TimeVolatility { get; set; }
        public int TenantVolatility { get; set; }
        public string Rationale { get; set; } = string.Empty;
    }
}
