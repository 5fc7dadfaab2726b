/*
 * Pointer handler components on UI elements turn Unity EventSystem callbacks into calls on the
 * owning VocalizePackageEditor. Each handler filters only by its mode and click count, then
 * forwards its line and syllable indices to the editor. WavAudioClip decodes an in-memory PCM WAV
 * file into a Unity AudioClip. An SftpClient extension copies a remote file into a stream and
 * reports fractional progress.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Vocalize.PackageEditor
{
public partial class VocalizePackageEditor : MonoBehaviour
{
    internal sealed partial class FullTextInputPointerHandler : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Only double clicks (clickCount of two or more) are forwarded; single clicks on the full
        /// text input are ignored here.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (_editor != null && eventData != null && eventData.clickCount >= 2)
            {
                _editor.OnFullTextDoubleClick();
            }
        }
    }

    /// <summary>
    /// Initialize must supply the editor, indices and mode; until then _editor is null and the
    /// callbacks that check it return early. SelectOnly elements only select or start inline
    /// editing, while the other modes drive pointer dragging.
    /// </summary>
    internal sealed class TimelineSyllableDragHandler : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        private VocalizePackageEditor _editor;
        private int _lineIndex;
        private int _syllableIndex;
        private TimelineSyllableDragMode _mode;
        /// <summary>
        /// Set in OnBeginDrag, measured from the element's local origin for Body drags, and passed
        /// to DragSyllableToPointer on every OnDrag.
        /// </summary>
        private float _grabOffsetX;

        public void Initialize(VocalizePackageEditor editor, int lineIndex, int syllableIndex, TimelineSyllableDragMode mode)
        {
            _editor = editor;
            _lineIndex = lineIndex;
            _syllableIndex = syllableIndex;
            _mode = mode;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_editor != null && _mode != TimelineSyllableDragMode.SelectOnly)
            {
                _editor.SetTimelineDragCursor(true);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_editor != null)
            {
                _editor.SetTimelineDragCursor(false);
            }
        }

        /// <summary>
        /// With the drag threshold off, drag events start on the first pointer movement instead of
        /// after the EventSystem's pixel threshold.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData != null)
            {
                eventData.useDragThreshold = false;
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (_editor == null)
            {
                return;
            }

            if (eventData != null)
            {
                eventData.useDragThreshold = false;
            }
            if (_mode == TimelineSyllableDragMode.SelectOnly)
            {
                return;
            }

            RectTransform rect = transform as RectTransform;
            // Dragging starts at press time; OnBeginDrag calls BeginPointerTimelineDrag again once
            // movement begins, after computing the grab offset.
            _editor.BeginPointerTimelineDrag(_lineIndex, _syllableIndex, _mode, eventData, rect);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (_editor != null && _mode != TimelineSyllableDragMode.SelectOnly)
            {
                // OnEndDrag makes the same call, so a completed drag reaches EndDragSyllable from
                // both callbacks.
                _editor.EndDragSyllable(_lineIndex, _syllableIndex);
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (_editor == null)
            {
                return;
            }

            // When ConsumeLastTimelineDragClick returns true, the click is swallowed without
            // selecting or editing.
            if (_editor.ConsumeLastTimelineDragClick())
            {
                return;
            }

            RectTransform rect = transform as RectTransform;
            // A double click on a SelectOnly element opens inline editing; any other click,
            // including a double click on a draggable element, selects the syllable.
            if (_mode == TimelineSyllableDragMode.SelectOnly && eventData != null && eventData.clickCount >= 2)
            {
                _editor.BeginInlineSyllableEdit(_lineIndex, _syllableIndex, rect);
            }
            else
            {
                _editor.SelectSyllable(_lineIndex, _syllableIndex, true);
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (_editor == null || _mode == TimelineSyllableDragMode.SelectOnly)
            {
                return;
            }

            RectTransform rect = transform as RectTransform;
            if (_mode == TimelineSyllableDragMode.Body && rect != null && eventData != null)
            {
                Vector2 localPointer;
                Camera cam = eventData.pressEventCamera != null
                    ? eventData.pressEventCamera
                    : eventData.enterEventCamera;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, eventData.pressPosition, cam, out localPointer))
                {
                    // The offset uses the original press position, not the current one, clamped to
                    // the element width: with width 120, local x 150 gives 120 and -10 gives 0.
                    _grabOffsetX = Mathf.Clamp(localPointer.x, 0f, rect.rect.width);
                }
                else
                {
                    _grabOffsetX = 0f;
                }
            }
            else
            {
                // Boundary drags and failed conversions reset the offset to 0, so no value from an
                // earlier drag carries over.
                _grabOffsetX = 0f;
            }

            _editor.BeginPointerTimelineDrag(_lineIndex, _syllableIndex, _mode, eventData, rect);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (_editor == null || _mode == TimelineSyllableDragMode.SelectOnly)
            {
                return;
            }

            // ShouldApplyTimelineDrag gates each move by the current screen position; a false
            // result skips the move.
            if (eventData == null || !_editor.ShouldApplyTimelineDrag(eventData.position))
            {
                return;
            }

            RectTransform rect = transform as RectTransform;
            _editor.DragSyllableToPointer(_lineIndex, _syllableIndex, _mode, eventData, rect, _grabOffsetX);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (_editor != null && _mode != TimelineSyllableDragMode.SelectOnly)
            {
                _editor.EndDragSyllable(_lineIndex, _syllableIndex);
            }
        }
    }

    private struct TimelineMarkerRef
    {
        public int LineIndex;
        public int SyllableIndex;
        public int StartCs;
    }

    /// <summary>
    /// Explicit values fix each mode's integer; handlers treat SelectOnly as click-only and pass
    /// the other modes to the drag methods.
    /// </summary>
    internal enum TimelineSyllableDragMode
    {
        SelectOnly = 0,
        Body = 1,
        LeftBoundary = 2,
        RightBoundary = 3,
    }
}
public static class WavAudioClip
{
    /// <summary>
    /// Returns false without throwing for input it cannot decode, and clip is non-null only on
    /// true. 44 bytes is a minimal canonical WAV header.
    /// </summary>
    public static bool TryCreateClip(byte[] wavBytes, string name, out AudioClip clip)
    {
        clip = null;
        if (wavBytes == null || wavBytes.Length < 44)
        {
            return false;
        }

        if (Encoding.ASCII.GetString(wavBytes, 0, 4) != "RIFF" ||
            Encoding.ASCII.GetString(wavBytes, 8, 4) != "WAVE")
        {
            return false;
        }

        int offset = 12;
        int channels = 0;
        int sampleRate = 0;
        int bitsPerSample = 0;
        int dataOffset = -1;
        int dataSize = 0;
        ushort audioFormat = 0;

        // Each chunk is a 4-byte ASCII id, a 4-byte size, then the payload. The loop ends at the
        // data chunk, at a size that is negative or runs past the buffer, or at the end of the
        // bytes.
        while (offset + 8 <= wavBytes.Length)
        {
            string chunkId = Encoding.ASCII.GetString(wavBytes, offset, 4);
            int chunkSize = BitConverter.ToInt32(wavBytes, offset + 4);
            offset += 8;
            if (chunkSize < 0 || offset + chunkSize > wavBytes.Length)
            {
                break;
            }

            if (chunkId == "fmt ")
            {
                // Inside fmt, the format tag is at 0, channels at 2, sample rate at 4 and bits per
                // sample at 14; byte rate and block align are skipped.
                audioFormat = BitConverter.ToUInt16(wavBytes, offset);
                channels = BitConverter.ToUInt16(wavBytes, offset + 2);
                sampleRate = BitConverter.ToInt32(wavBytes, offset + 4);
                bitsPerSample = BitConverter.ToUInt16(wavBytes, offset + 14);
            }
            else if (chunkId == "data")
            {
                dataOffset = offset;
                dataSize = chunkSize;
                break;
            }

            offset += chunkSize;
            // RIFF pads odd-sized chunks to an even length, so a 17-byte chunk advances the offset
            // by 18.
            if ((chunkSize & 1) == 1)
            {
                offset++;
            }
        }

        // Format tag 1 is integer PCM; other formats, a missing fmt or data chunk, or an empty
        // data chunk all fail.
        if (audioFormat != 1 || channels <= 0 || sampleRate <= 0 || dataOffset < 0 || dataSize <= 0)
        {
            return false;
        }

        int bytesPerSample = bitsPerSample / 8;
        // Only 16-, 24- and 32-bit samples pass; 8-bit data gives 1 here and is rejected.
        if (bytesPerSample != 2 && bytesPerSample != 3 && bytesPerSample != 4)
        {
            return false;
        }

        int sampleCount = dataSize / bytesPerSample;
        float[] samples = new float[sampleCount];
        int pos = dataOffset;
        for (int i = 0; i < sampleCount && pos + bytesPerSample <= wavBytes.Length; i++, pos += bytesPerSample)
        {
            if (bitsPerSample == 16)
            {
                short value = BitConverter.ToInt16(wavBytes, pos);
                samples[i] = value / 32768f;
            }
            else if (bitsPerSample == 24)
            {
                // Three little-endian bytes are combined, then sign-extended from bit 23: bytes 00
                // 00 80 give 0x800000, which becomes -8388608 and scales to -1.0.
                int value = wavBytes[pos] | (wavBytes[pos + 1] << 8) | (wavBytes[pos + 2] << 16);
                if ((value & 0x00800000) != 0)
                {
                    value |= unchecked((int)0xFF000000);
                }
                samples[i] = value / 8388608f;
            }
            else if (bitsPerSample == 32)
            {
                int value = BitConverter.ToInt32(wavBytes, pos);
                samples[i] = value / 2147483648f;
            }
        }

        // Samples stay interleaved while the clip length counts per channel: 8000 bytes of 16-bit
        // stereo give 4000 samples and 2000 per channel.
        int perChannelSampleCount = sampleCount / channels;
        clip = AudioClip.Create(string.IsNullOrEmpty(name) ? "wav" : name, perChannelSampleCount, channels, sampleRate, false);
        clip.SetData(samples, 0);
        return true;
    }
}
}
namespace Renci.SshNet
{
    public static class SftpClientExtensions
    {
        /// <summary>
        /// Copies the remote file into output in 80 KB chunks, passing the same token to the open,
        /// each read and each write. The output stream is neither rewound nor closed.
        /// </summary>
        public static async Task DownloadFileAsync(this SftpClient sftpClient, 
            string path, 
            Stream output, 
            Action<float> progressCallback = null, 
            CancellationToken cancellationToken = default)
        {
            // 1. Open the remote file as a stream
            using (var remoteStream = await sftpClient.OpenAsync(
                path, 
                FileMode.Open, 
                FileAccess.Read, 
                cancellationToken).ConfigureAwait(false))
            {
                long totalBytes = remoteStream.Length;
                long bytesRead = 0;
        
                // Use a buffer to read/write manually
                byte[] buffer = new byte[81920]; // 80KB buffer
                int bytes;

                // 2. Read from Remote -> Write to Local manually
                while ((bytes = await remoteStream.ReadAsync(
                           buffer, 0, buffer.Length, 
                           cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer, 0, bytes, cancellationToken)
                        .ConfigureAwait(false);
                
                    bytesRead += bytes;

                    // 3. Report Progress
                    if (progressCallback != null && totalBytes > 0)
                    {
                        // Progress is the fraction copied so far, so 163840 of 327680 bytes gives
                        // 0.5. A zero length skips reporting entirely.
                        float progress = (float)bytesRead / totalBytes;
                        progressCallback(progress);
                    }
                }
            }
        }
    }
}
