using Newtonsoft.Json.Linq;
using SharpNET;
using Xunit;

namespace Tests
{
    public class SharpNETTests
    {
        [Fact]
        public void DirectoryListingFromJson()
        {
            JObject jo = JObject.Parse(@"{""fileName"":""/"",""directory"":true,""children"":[
                {""fileName"":""docs"",""directory"":true,""children"":[
                    {""fileName"":""a.pdf"",""filePath"":""/docs/a.pdf"",""fileId"":""f1"",""fileSize"":12,""quickMd5"":""m1"",""ownerId"":""server"",""fileType"":""pdf""}]},
                {""fileName"":""empty"",""directory"":true},
                {""fileName"":""b.mp4"",""filePath"":""/b.mp4"",""fileId"":""f2"",""fileSize"":5000000000,""quickMd5"":""m2"",""ownerId"":""dev1"",""fileType"":""video"",""directory"":false}]}");
            FileDirectory root = FileDirectory.FromJson(jo);
            Assert.Equal("/", root.fileName);
            Assert.Equal(new[] { "docs", "empty" }, root.subDir.ConvertAll(d => d.fileName));
            Assert.Empty(root.subDir[1].subDir);
            Assert.Empty(root.subDir[1].subFile);

            FileObject a = root.subDir[0].subFile[0];
            Assert.Equal(("a.pdf", "/docs/a.pdf", "f1", 12L, "m1", "server", "pdf"),
                (a.fileName, a.filePath, a.fileId, a.fileSize, a.qmd5, a.ownerId, a.fileType));
            FileObject b = Assert.Single(root.subFile);
            Assert.Equal(5000000000L, b.fileSize);
            Assert.Equal("dev1", b.ownerId);
        }
    }
}
