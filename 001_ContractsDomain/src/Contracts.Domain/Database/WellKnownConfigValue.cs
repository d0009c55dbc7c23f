namespace Contracts.Domain.Database;

/// <summary>The config values an environment's Supabase project is stored under.</summary>
public enum WellKnownConfigValue
{
    SupabaseDatabasePassword,
    SupabaseRef,
    SupabaseServiceKey,
    SupabaseAnonKey,
    SupabaseUrl
}
