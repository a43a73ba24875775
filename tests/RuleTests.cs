/*
 * Checks which maps the GameContent constructor refuses and which requests Open turns away. It
 * also checks the size and symbolic-link rules that Integrity.Open applies to release.manifest and
 * release.sig in the test's base directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class RuleTests {
    [Fact]
    public void GameContentRefusesWhatItCannotServe() {
        byte[] page = new byte[] { 60 };
        // A .map entry, a null body and a map without index.html are each refused when the map is
        // built.
        Assert.Throws<InvalidDataException>(() => new GameContent(new Dictionary<string, byte[]> {
            { "index.html", page }, { "assets/x.map", page } }));
        Assert.Throws<InvalidDataException>(() => new GameContent(new Dictionary<string, byte[]> {
            { "index.html", page }, { "assets/app.js", null } }));
        Assert.Throws<InvalidDataException>(() => new GameContent(new Dictionary<string, byte[]> {
            { "assets/app.js", page } }));

        GameContent content = new GameContent(new Dictionary<string, byte[]> { { "index.html", page } });
        string headers;
        // Only a GET of exactly the start URL is served: another method, a query string or another
        // host gives null.
        Assert.Null(content.Open("POST", GameContent.StartUrl, out headers));
        Assert.Null(content.Open("GET", GameContent.StartUrl + "?v=1", out headers));
        Assert.Null(content.Open("GET", "https://other.example/index.html", out headers));
    }

    [Fact]
    public void IntegrityRefusesMissingOversizedAndLinkedFiles() {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string manifest = Path.Combine(root, "release.manifest");
        string signature = Path.Combine(root, "release.sig");
        string target = Path.Combine(root, "linked.manifest");
        try {
            Assert.Throws<FileNotFoundException>(() => Integrity.Open());
            // A 4097-byte manifest is refused, while a 4096-byte one passes the size check and
            // fails on the 513-byte signature instead.
            File.WriteAllBytes(manifest, new byte[4097]);
            Assert.Throws<InvalidDataException>(() => Integrity.Open());
            File.WriteAllBytes(manifest, new byte[4096]);
            File.WriteAllBytes(signature, new byte[513]);
            Assert.Throws<InvalidDataException>(() => Integrity.Open());

            // With both files in size, only the link rule stops this before the signature check.
            File.Delete(manifest);
            File.WriteAllBytes(signature, new byte[256]);
            File.WriteAllBytes(target, new byte[16]);
            // Makes release.manifest a symbolic link to a 16-byte file, using the system ln tool.
            System.Diagnostics.Process.Start("ln", "-s \"" + target + "\" \"" + manifest + "\"").WaitForExit();
            Assert.Throws<InvalidDataException>(() => Integrity.Open());
        } finally {
            // Removing all three files leaves no manifest behind, which the first assertion needs
            // on the next run.
            File.Delete(manifest);
            File.Delete(signature);
            File.Delete(target);
        }
    }
}
