namespace Contracts.Dto
{
    public class StartAppRunRequestDto
    {
        public string? ProjectName { get; set; }
    }
}
