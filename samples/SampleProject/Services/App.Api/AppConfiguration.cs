/*
 * Bound from the AppConfiguration configuration section. ApiKey stays empty when unset.
 */
namespace App.Api;

public class AppConfiguration
{
    public string ApiKey { get; set; } = string.Empty;
}
