/*
 * Polls the Windows smart card service and raises CardDetected with each presented card's UID as
 * uppercase hex. Start runs a background loop. On each pass it establishes a context if needed,
 * lists the readers, connects to each in shared mode, sends the get-UID command and disconnects,
 * then waits 350 ms. A UID is reported again only when it differs from the last one or more than
 * 1.5 seconds have passed, so a card left on a reader does not fire on every pass. When something
 * fails, the loop releases the context and retries after a pause.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MitaRix.DesktopPos.Services
{
    public class PcscReaderService : IPcscReaderService
    {
        private CancellationTokenSource? _cts;
        private Task? _pollingTask;
        private bool _disposed;
        /// <summary>
        /// This field and _lastReadTime are written only by the polling loop and drive the repeat
        /// suppression for CardDetected.
        /// </summary>
        private string? _lastCardUid;
        private DateTime _lastReadTime = DateTime.MinValue;

        public event Action<string>? CardDetected;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SCARD_READERSTATE
        {
            public string szReader;
            public IntPtr pvUserData;
            public uint dwCurrentState;
            public uint dwEventState;
            public uint cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] rgbAtr;
        }

        /// <summary>
        /// This is the protocol header passed to SCardTransmit; cbPciLength is set to the struct's
        /// own marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SCARD_IO_REQUEST
        {
            public uint dwProtocol;
            public uint cbPciLength;
        }

        private const uint SCARD_SCOPE_USER = 0;
        private const uint SCARD_SHARE_SHARED = 2;
        private const uint SCARD_PROTOCOL_T0 = 1;
        private const uint SCARD_PROTOCOL_T1 = 2;
        private const uint SCARD_STATE_UNAWARE = 0;
        private const uint SCARD_STATE_PRESENT = 32;
        private const uint SCARD_LEAVE_CARD = 0;

        [DllImport("winscard.dll", EntryPoint = "SCardEstablishContext")]
        private static extern int SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll", EntryPoint = "SCardReleaseContext")]
        private static extern int SCardReleaseContext(IntPtr hContext);

        /// <summary>
        /// The ANSI entry point returns reader names as a multi-string of single-byte characters,
        /// so the buffer is a byte array decoded as ASCII.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
        private static extern int SCardListReaders(IntPtr hContext, byte[]? mszGroups, byte[]? mszReaders, ref int pcchReaders);

        [DllImport("winscard.dll", EntryPoint = "SCardConnectA", CharSet = CharSet.Ansi)]
        private static extern int SCardConnect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);

        [DllImport("winscard.dll", EntryPoint = "SCardDisconnect")]
        private static extern int SCardDisconnect(IntPtr hCard, uint dwDisposition);

        [DllImport("winscard.dll", EntryPoint = "SCardTransmit")]
        private static extern int SCardTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, int cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref int pcbRecvLength);

        public void Start()
        {
            // Start does nothing while a loop exists, so calling it twice never runs two loops
            // against the readers.
            if (_pollingTask != null) return;
            _cts = new CancellationTokenSource();
            _pollingTask = Task.Run(() => PollingLoopAsync(_cts.Token));
        }

        public void Stop()
        {
            try
            {
                _cts?.Cancel();
                // Stop waits at most 500 ms for the loop to notice cancellation, then clears the
                // fields either way.
                _pollingTask?.Wait(500);
            }
            catch { }
            finally
            {
                _pollingTask = null;
                _cts = null;
            }
        }

        private async Task PollingLoopAsync(CancellationToken ct)
        {
            IntPtr hContext = IntPtr.Zero;

            while (!ct.IsCancellationRequested && !_disposed)
            {
                bool requiresReinit = false;
                try
                {
                    if (hContext == IntPtr.Zero)
                    {
                        // If the smart card service is not available, the loop retries the context
                        // every 2 seconds.
                        int estResult = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hContext);
                        if (estResult != 0)
                        {
                            await Task.Delay(2000, ct);
                            continue;
                        }
                    }

                    int bufferSize = 0;
                    // Passing null buffers asks only for the required length in characters. A
                    // length of 1 or less is an empty multi-string, which means no readers are
                    // attached.
                    int result = SCardListReaders(hContext, null, null, ref bufferSize);
                    if (result != 0 || bufferSize <= 1)
                    {
                        // A listing error, e.g. after the reader service stopped or restarted,
                        // leaves the context unusable, so it is released and the next pass
                        // re-establishes it.
                        if (result != 0)
                        {
                            SCardReleaseContext(hContext);
                            hContext = IntPtr.Zero;
                        }
                        await Task.Delay(1500, ct);
                        continue;
                    }

                    byte[] readersBuffer = new byte[bufferSize];
                    // The second call fills the buffer sized by the first call.
                    result = SCardListReaders(hContext, null, readersBuffer, ref bufferSize);
                    if (result != 0)
                    {
                        await Task.Delay(1500, ct);
                        continue;
                    }

                    // Parse multi-string buffer readers
                    string readersStr = Encoding.ASCII.GetString(readersBuffer);
                    // For example, "Reader A\0Reader B\0\0" splits into two names; the empty
                    // entries from the terminators are dropped.
                    string[] readers = readersStr.Split('\0', StringSplitOptions.RemoveEmptyEntries);

                    foreach (var reader in readers)
                    {
                        if (string.IsNullOrWhiteSpace(reader)) continue;

                        // Both T=0 and T=1 are allowed, and activeProtocol reports which one was
                        // chosen. A failed connect on a listed reader usually means no card is
                        // present.
                        int connectResult = SCardConnect(hContext, reader, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1, out IntPtr hCard, out uint activeProtocol);
                        if (connectResult != 0 || hCard == IntPtr.Zero)
                        {
                            // No card attached to this specific reader. Clear known UID if any.
                            if (_lastCardUid != null && (DateTime.UtcNow - _lastReadTime).TotalSeconds > 1.0)
                            {
                                // Forgetting the UID after a second lets the same card fire again
                                // when it is lifted and put back quickly. Without this, it would
                                // have to wait out the 1.5-second window.
                                _lastCardUid = null;
                            }
                            continue; 
                        }

                        try
                        {
                            // APDU: FF CA 00 00 00 (Get UID)
                            byte[] sendBuffer = new byte[] { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
                            // recvLength goes in as the buffer's capacity and comes back as the
                            // number of bytes received.
                            byte[] recvBuffer = new byte[256];
                            int recvLength = recvBuffer.Length;

                            SCARD_IO_REQUEST pci = new SCARD_IO_REQUEST
                            {
                                dwProtocol = activeProtocol,
                                cbPciLength = (uint)Marshal.SizeOf<SCARD_IO_REQUEST>()
                            };

                            int txResult = SCardTransmit(hCard, ref pci, sendBuffer, sendBuffer.Length, IntPtr.Zero, recvBuffer, ref recvLength);

                            if (txResult == 0 && recvLength >= 2)
                            {
                                // The last two bytes of any response are the status words; the
                                // UID, if any, comes before them.
                                byte sw1 = recvBuffer[recvLength - 2];
                                byte sw2 = recvBuffer[recvLength - 1];

                                if (sw1 == 0x90 && sw2 == 0x00) // Success
                                {
                                    // For example, a 6-byte response of 04 A1 2B 3C 90 00 gives
                                    // dataLen 4 and currentUid "04A12B3C".
                                    int dataLen = recvLength - 2;
                                    byte[] uidBytes = new byte[dataLen];
                                    Array.Copy(recvBuffer, 0, uidBytes, 0, dataLen);

                                    string currentUid = BitConverter.ToString(uidBytes).Replace("-", "").ToUpperInvariant();

                                    if (currentUid != _lastCardUid || (DateTime.UtcNow - _lastReadTime).TotalSeconds > 1.5)
                                    {
                                        _lastCardUid = currentUid;
                                        _lastReadTime = DateTime.UtcNow;
                                        // Handlers run on the polling thread, not the UI thread.
                                        CardDetected?.Invoke(currentUid);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // The finally block releases every successful connect even if the
                            // transmit throws; LEAVE_CARD leaves the card as it is.
                            SCardDisconnect(hCard, SCARD_LEAVE_CARD);
                        }
                    }

                    await Task.Delay(350, ct);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during a delay ends the loop. Any other exception marks the
                    // context for re-creation.
                    break;
                }
                catch
                {
                    requiresReinit = true;
                }

                if (requiresReinit)
                {
                    if (hContext != IntPtr.Zero)
                    {
                        try { SCardReleaseContext(hContext); } catch { }
                        hContext = IntPtr.Zero;
                    }
                    await Task.Delay(1500, ct);
                }
            }

            // The context is released when the loop exits, whether through Stop or Dispose.
            if (hContext != IntPtr.Zero)
            {
                try { SCardReleaseContext(hContext); } catch { }
            }
        }

        public void Dispose()
        {
            // A second Dispose returns at once. The _disposed flag is also checked by the loop
            // condition.
            if (_disposed) return;
            _disposed = true;
            Stop();
        }
    }
}
