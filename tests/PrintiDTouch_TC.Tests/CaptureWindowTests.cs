/*
 * Checks that ByteArrayCompare calls two arrays equal only when they match byte for byte; a
 * changed byte, a shorter array or a null each count as a changed frame.
 */
using Xunit;

namespace PrintiDTouch_TC.Tests
{
    public class CaptureWindowTests
    {
        [Fact]
        public void OnlyAChangedFrameCompareAsDifferent()
        {
            Assert.True(CaptureWindow.ByteArrayCompare(new byte[] { 1, 2, 3 }, new byte[] { 1, 2, 3 }));
            Assert.False(CaptureWindow.ByteArrayCompare(new byte[] { 1, 2, 3 }, new byte[] { 1, 2, 4 }));
            // SequenceEqual also compares length, so a matching prefix is not equal.
            Assert.False(CaptureWindow.ByteArrayCompare(new byte[] { 1, 2, 3 }, new byte[] { 1, 2 }));
            Assert.False(CaptureWindow.ByteArrayCompare(new byte[] { 1, 2, 3 }, null));
        }
    }
}
