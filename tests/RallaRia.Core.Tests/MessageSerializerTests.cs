/*
 * Checks that MessageSerializer turns an object into XML and back with the same property values.
 * It also checks that CanDeserialize accepts only XML written for the requested type.
 */
using RallaRia.Core.Messaging;
using Xunit;

namespace RallaRia.Core.Tests
{
    public class MessageSerializerTests
    {
        public class Note
        {
            public string Text { get; set; }
            public int Number { get; set; }
        }

        [Fact]
        public void ObjectRoundTripsAndOnlyItsOwnXmlCanBeDeserialized()
        {
            var serializer = new MessageSerializer();
            string xml = serializer.Serialize(new Note { Text = "hello", Number = 42 });

            Note note = serializer.Deserialize<Note>(xml);
            Assert.Equal("hello", note.Text);
            Assert.Equal(42, note.Number);

            Assert.True(serializer.CanDeserialize<Note>(xml));
            // XML with a root for another type and text that is not XML must both return false; a
            // throw here would fail the test.
            Assert.False(serializer.CanDeserialize<Note>("<Other><Text>x</Text></Other>"));
            Assert.False(serializer.CanDeserialize<Note>("not xml at all"));
        }
    }
}
