// Stand-in for TaldeLor.exe, the club application that payload.zip carries (another product's
// build output): it only prints how it was started, then exits.
using System;
using System.IO;

static class TaldeLor
{
    static void Main(string[] args)
    {
        Console.WriteLine("TaldeLor.exe " + string.Join(" ", args));
        Console.WriteLine("Dossier courant : " + Directory.GetCurrentDirectory());
    }
}
