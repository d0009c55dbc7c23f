/*
 * Identifies the workspace whose payment method setup is requested.
 */
using System;

namespace Contracts.Dto
{
    public class SetupWorkspacePaymentMethodRequestDto
    {
        public Guid WorkspaceId { get; set; }
    }
}
