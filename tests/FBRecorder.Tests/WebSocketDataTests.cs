/*
 * Checks that FBWSDataFactory reads JSON messages into typed data objects, choosing the class from
 * the Type field and carrying over XPath and rectangle values.
 */
using FBRecorderUI;
using Xunit;

namespace FBRecorder.Tests
{
    public class WebSocketDataTests
    {
        [Fact]
        public void BlurElementsMessageIsReadWithItsRects()
        {
            // The second item's rectangle has zero width and height, so one message covers both
            // the filled and the empty case.
            var data = new FBWSDataFactory().Create("{\"Type\":2,\"Items\":[{\"XPath\":\"/html/body/div[1]\",\"Rect\":{\"x\":10,\"y\":20,\"width\":50,\"height\":30}},{\"XPath\":\"/html/body/p\",\"Rect\":{\"x\":5,\"y\":5,\"width\":0,\"height\":0}}]}");

            var blur = Assert.IsType<FBWSDataBlurElements>(data);
            Assert.Equal(FBWSDataType.BlurElement, blur.Type);
            Assert.Equal(2, blur.Items.Length);
            Assert.Equal("/html/body/div[1]", blur.Items[0].XPath);
            // Right edge x + width is 10 + 50 = 60, which shows both fields landed in their
            // properties.
            Assert.Equal(60, blur.Items[0].Rect.x + blur.Items[0].Rect.width);
            Assert.False(blur.Items[0].Rect.IsEmpty);
            // An empty rectangle is how the page removes a blur.
            Assert.True(blur.Items[1].Rect.IsEmpty);
        }

        [Fact]
        public void StartStopAndStatusMessagesAreReadIntoTheirTypes()
        {
            var factory = new FBWSDataFactory();

            // Type is given as a name here rather than a number, and both forms are accepted.
            var start = Assert.IsType<FBWSDataStartRecording>(factory.Create("{\"Type\":\"StartRecording\",\"Rect\":{\"x\":100,\"y\":80,\"width\":1280,\"height\":720}}"));
            Assert.Equal(1280, start.Rect.width);
            Assert.Equal(80, start.Rect.y);

            // Messages with no Rect still read, each giving the Type matching the number sent.
            Assert.Equal(FBWSDataType.StopRecording, factory.Create("{\"Type\":4}").Type);
            Assert.Equal(FBWSDataType.Status, factory.Create("{\"Type\":0}").Type);
        }
    }
}
