/*
 * Checks that Persister's site file keeps the recall memories, both through a write and read round
 * trip and when a file stores only every fourth band.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class PersisterTests
{
    [Fact]
    public void WrittenSiteFileReadsBackTheMemories()
    {
        App.Start();
        var persister = Persister.instance;
        for (int m = 0; m < 6; m++)
            for (int i = 0; i < StaticVars.cMaxNumRTABands; i++)
                persister.RecallMemory[m, i] = m * 40 + i * 0.5;
        var expected = (double[,])persister.RecallMemory.Clone();
        string file = Path.GetTempFileName();

        persister.writeXMLFile(new FileStream(file, FileMode.Create));
        // A fresh zeroed array makes sure the asserted values come from the file and not from what
        // was left in memory.
        persister.RecallMemory = new double[StaticVars.cMaxNumRTAMemories, StaticVars.cMaxNumRTABands];
        using (var stream = File.OpenRead(file))
            persister.readXMLFile(stream);
        File.Delete(file);

        Assert.Equal(expected, persister.RecallMemory);
    }

    [Fact]
    public void EveryFourthBandLayoutIsInterpolated()
    {
        App.Start();
        var xml = new StringBuilder("<Audio_Control_Site_File product=\"DM Series\">");
        for (int m = 0; m < 6; m++)
            for (int i = 0; i < StaticVars.cMaxNumRTABands; i++)
                xml.Append($"<band value=\"{(i % 4 == 0 ? 10 + 6 * (i / 4) : 0)}\"/>");
        xml.Append("</Audio_Control_Site_File>");

        Persister.instance.readXMLFile(new MemoryStream(Encoding.UTF8.GetBytes(xml.ToString())));

        // Anchors 10 and 16, four bands apart, with a step of 1.5; the last anchor (116) stays flat.
        Assert.Equal(new double[] { 10, 11.5, 13, 14.5, 16, 17.5 }, Enumerable.Range(0, 6).Select(i => Persister.instance.RecallMemory[5, i]));
        Assert.Equal(new double[] { 184, 184, 184, 184 }, Enumerable.Range(116, 4).Select(i => Persister.instance.RecallMemory[5, i]));
    }
}
