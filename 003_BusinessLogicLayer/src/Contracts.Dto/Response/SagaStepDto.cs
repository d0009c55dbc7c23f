/*
 * Reports one saga step by name, whether it completed and succeeded, with optional message and
 * error.
 */
namespace Contracts.Dto
{
    public class SagaStepDto
    {
        public string StepName { get; set; } = string.Empty;

        public bool Completed { get; set; }

        public bool Success { get; set; }
        
        public string? Message { get; set; }

        public string? ErrorMessage { get; set; }
    }

}
