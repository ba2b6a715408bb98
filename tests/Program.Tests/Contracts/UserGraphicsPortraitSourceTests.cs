/*
 * Checks how UserGraphicsPortraitSource finds portraits under a root folder, either through a
 * pack's config.xml mapping or through a file named by its id.
 */
using FMTools.Graphics;

namespace Program.Tests.Contracts;

public class UserGraphicsPortraitSourceTests
{
    [Fact]
    public void A_config_xml_maps_images_to_players_and_amap_off_drops_bare_ids()
    {
        var root = TestFolders.Scratch();
        var pack = Directory.CreateDirectory(Path.Combine(root, "pack")).FullName;
        File.WriteAllBytes(Path.Combine(pack, "Face One.png"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(pack, "67890.png"), [4]);
        File.WriteAllText(Path.Combine(pack, "config.xml"), """
            <record>
              <boolean id="amap" value="false"/>
              <list id="maps">
                <record from="face one" to="graphics\pictures\person\12345\portrait"/>
                <record from="67890" to="graphics/pictures/club/67890/logo"/>
              </list>
            </record>
            """);
        var loose = Directory.CreateDirectory(Path.Combine(root, "loose")).FullName;
        File.WriteAllBytes(Path.Combine(loose, "555.jpg"), [5]);

        // face one matches Face One.png despite the case, and its backslashed person path yields
        // id 12345. 67890 maps to a club logo in a pack with amap off and yields nothing. 555.jpg,
        // in a folder with no config, is found by its name and its bytes are returned as they are.
        var source = new UserGraphicsPortraitSource(root);

        Assert.Equal([1, 2, 3], source.TryRead("12345")!.Png);
        Assert.Null(source.TryRead("67890"));
        Assert.Equal([5], source.TryRead("555")!.Png);
    }
}
