/*
 * The result of adding a property, carrying the artifact's new source text.
 */
namespace Services.Contracts.Dto;

public class AddPropertyResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string NewSourceText { get; set; } = string.Empty;
}
