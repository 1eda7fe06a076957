/*
 * Wraps one cancellable async operation, and one lock guards the flags for whether it has
 * completed and whether cancellation was requested. RunAsync passes the operation its token and
 * returns true only when it finished with no cancel request, false when an
 * OperationCanceledException followed a request, and rethrows anything else, marking completion on
 * every path. Cancel signals the token at most once and only before completion. RequestClose
 * reports whether closing can proceed now, and otherwise cancels.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FenraTor.Infrastructure.Controls.ApplicationUpdate
{
   internal sealed class UpdateProgressOperation : IDisposable
   {
      private readonly object _stateLock = new();
      private readonly CancellationTokenSource _cancellation = new();
      private bool _cancellationRequested;
      private bool _isCompleted;

      public bool IsCompleted
      {
         get
         {
            lock (_stateLock)
            {
               return _isCompleted;
            }
         }
      }

      public CancellationToken Token => _cancellation.Token;

      public async Task<bool> RunAsync(Func<CancellationToken, Task> operation)
      {
         try
         {
            await operation(Token);

            lock (_stateLock)
            {
               _isCompleted = true;
               // If Cancel ran while the operation was still going but it finished anyway, the
               // result is still false.
               return !_cancellationRequested;
            }
         }
         catch (OperationCanceledException) when (IsCancellationRequested())
         {
            lock (_stateLock)
            {
               _isCompleted = true;
               return false;
            }
         }
         catch
         {
            lock (_stateLock)
            {
               _isCompleted = true;
               throw;
            }
         }
      }

      public void Cancel()
      {
         lock (_stateLock)
         {
            if (_isCompleted || _cancellationRequested)
            {
               return;
            }

            _cancellationRequested = true;
         }

         // The token is signalled outside the lock, so registered callbacks, which run
         // synchronously, never execute while the lock is held.
         _cancellation.Cancel();
      }

      public bool RequestClose()
      {
         lock (_stateLock)
         {
            if (_isCompleted)
            {
               return true;
            }
         }

         Cancel();
         return false;
      }

      public void Dispose()
      {
         _cancellation.Dispose();
      }

      private bool IsCancellationRequested()
      {
         lock (_stateLock)
         {
            return _cancellationRequested;
         }
      }
   }
}
