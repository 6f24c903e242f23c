/*
 * Contract for an audit store: append one event, or read back up to a given number of recent ones.
 */
using CyvaRex.Core.Audit;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CyvaRex.Core.Audit;

public interface IAuditLog
{
    Task AppendAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AuditEvent>> ReadRecentAsync(int maxCount, CancellationToken cancellationToken = default);
}
