using System;
using System.Collections.Generic;
using System.Linq;

namespace Contracts.Domain.Logic
{
    public class UpdateSupabaseAuthArgs
    {
        public Guid UserId { get; set; } // user ID

        public string ProjectRef { get; set; } = string.Empty; // Supabase Project ID

        public string SiteUrl { get; set; } = string.Empty; // frontend base url (without trailing slash & questionnaire)

        public IEnumerable<string> RedirectUrls { get; set; } = Enumerable.Empty<string>(); // on first commit: return all frontend URLs (incl Wfs and tasks)
    }

}
