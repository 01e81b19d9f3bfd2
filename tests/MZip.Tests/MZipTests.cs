/*
 * Runs the MZip command-line tool end to end and checks the archives it writes. The constructor
 * builds the sample tree, and Lance runs the tool against it. Entrees and Contenu then reopen the
 * result with System.IO.Compression, so the checks never use MZip's own reader. Two tests instead
 * call BZip2 and AnalyseCommande from the mzip alias directly.
 */
extern alias mzip;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using mzip::ICSharpCode.SharpZipLib.BZip2;
using mzip::MZip;
using Xunit;

namespace MZip.Tests
{

// Le programme garde son état dans des champs statiques : chaque essai lance MZip.dll dans un
// processus à part, dans un dossier temporaire qui contient c.txt, data/a.txt et data/sub/b.txt.

public class MZipTests : IDisposable
{
/// <summary>
/// xUnit creates a new instance for each test, so every test gets its own empty temporary folder.
/// </summary>
private readonly String Dossier=Directory.CreateTempSubdirectory("mzip").FullName;

public MZipTests()
{
Directory.CreateDirectory(Path.Combine(Dossier,"data","sub"));
File.WriteAllText(Path.Combine(Dossier,"c.txt"),"c");
File.WriteAllText(Path.Combine(Dossier,"data","a.txt"),"a");
File.WriteAllText(Path.Combine(Dossier,"data","sub","b.txt"),"b");
}

/// <summary>
/// Deletes the folder recursively, together with any archive or leftover file a test wrote.
/// </summary>
public void Dispose()
{
Directory.Delete(Dossier,true);
}

/// <summary>
/// Returns only standard output, and the exit code is never checked. The prlimit wrapper must be on
/// PATH.
/// </summary>
private String Lance(params String[] Arguments)
{
// MZip tourne avec au plus 128 fichiers ouverts, assez pour lui s'il referme chaque fichier stocké.
ProcessStartInfo Depart=new ProcessStartInfo("prlimit");
Depart.ArgumentList.Add("--nofile=128");
Depart.ArgumentList.Add("dotnet");
// The assembly holding AnalyseCommande is the MZip.dll that dotnet executes.
Depart.ArgumentList.Add(typeof(AnalyseCommande).Assembly.Location);
foreach(String Argument in Arguments) Depart.ArgumentList.Add(Argument);
Depart.WorkingDirectory=Dossier;
Depart.RedirectStandardOutput=true;
using(Process Processus=Process.Start(Depart))
  {
  // Standard output is read to the end before WaitForExit, so a full pipe cannot block the child.
  String Sortie=Processus.StandardOutput.ReadToEnd();
  Processus.WaitForExit();
  return Sortie;
  }
}

/// <summary>
/// Names are sorted so that assertions do not depend on the order in which MZip wrote the entries.
/// </summary>
private String[] Entrees(String NomZip)
{
using(ZipArchive Archive=ZipFile.OpenRead(Path.Combine(Dossier,NomZip)))
  {
  return Archive.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray();
  }
}

private String Contenu(String NomZip,String NomEntree)
{
// GetEntry gives null for a missing name, and the test then fails with an exception.
using(ZipArchive Archive=ZipFile.OpenRead(Path.Combine(Dossier,NomZip)))
using(StreamReader Lecteur=new StreamReader(Archive.GetEntry(NomEntree).Open()))
  {
  return Lecteur.ReadToEnd();
  }
}

[Fact]
public void AideSansArgumentEtAvecPointInterrogation()
{
Assert.StartsWith("MZip\nZip archive creating",Lance());
// /? wins over other parameters, so no x.zip is written.
Assert.StartsWith("MZip\nZip archive creating",Lance("/zip=x","/?","c.txt"));
Assert.False(File.Exists(Path.Combine(Dossier,"x.zip")));
}

[Fact]
public void CreationStockeChaqueFichierSansLArchiveNiLeFichierTemporaire()
{
// L'archive et son fichier de travail sont dans un dossier donné : ni l'un ni l'autre n'est stocké.
File.WriteAllText(Path.Combine(Dossier,"data","arch.zip"),"ancien");
File.WriteAllText(Path.Combine(Dossier,"data","arch.zip.mztemp"),"ancien");
// ".zip" is added to a name without it, giving data/arch.zip. Without /r or /R only bare file
// names are stored, so sub/b.txt becomes b.txt.
String Sortie=Lance("/zip=data/arch","c.txt","data");
Assert.Contains("Adding file "+Path.Combine(Dossier,"c.txt")+" ... done.",Sortie);
Assert.Equal(new[]{"a.txt","b.txt","c.txt"},Entrees("data/arch.zip"));
Assert.False(File.Exists(Path.Combine(Dossier,"data","arch.zip.mztemp")));
// Deux cents fichiers dépassent la limite de Lance si chacun reste ouvert après avoir été stocké.
Directory.CreateDirectory(Path.Combine(Dossier,"beaucoup"));
for(int i=0;i<200;i++) File.WriteAllText(Path.Combine(Dossier,"beaucoup","f"+i),"f");
Assert.DoesNotContain("failed",Lance("/zip=beaucoup","beaucoup"));
Assert.Equal(200,Entrees("beaucoup.zip").Length);
}

[Fact]
public void NomsStockesAvecRetR()
{
// For a folder such as /tmp/mzipX, Complet is "tmp/mzipX/", the absolute prefix without its
// leading slash.
String Complet=Dossier.TrimStart('/')+"/";
// With /r, names under data/ are kept relative to it, while c.txt, given directly, is stored with
// its full path.
Lance("/zip=r.zip","/r","data/","c.txt");
Assert.Equal(new[]{"a.txt","sub/b.txt",Complet+"c.txt"}.OrderBy(n => n),Entrees("r.zip"));
// With /R, each name under the folder is stored with its full path.
Lance("/zip=R.zip","/R","data");
Assert.Equal(new[]{Complet+"data/a.txt",Complet+"data/sub/b.txt"},Entrees("R.zip"));
}

[Fact]
public void FusionGardeLesAnciennesEntreesEtRemplaceLaMeme()
{
Lance("/zip=m","c.txt","data/a.txt");
File.WriteAllText(Path.Combine(Dossier,"c.txt"),"nouveau");
// /a merges into the existing m.zip: a.txt is kept and c.txt is replaced by its new content.
Lance("/zip=m","/a","c.txt");
Assert.Equal(new[]{"a.txt","c.txt"},Entrees("m.zip"));
Assert.Equal("a",Contenu("m.zip","a.txt"));
Assert.Equal("nouveau",Contenu("m.zip","c.txt"));
// Without /a the archive is rebuilt, keeping only c.txt.
Lance("/zip=m","c.txt");
Assert.Equal(new[]{"c.txt"},Entrees("m.zip"));
}

[Fact]
public void DateLaisseLesFichiersPlusAnciens()
{
File.SetLastWriteTime(Path.Combine(Dossier,"c.txt"),new DateTime(2000,1,1));
File.SetLastWriteTime(Path.Combine(Dossier,"data","a.txt"),new DateTime(2000,1,1));
File.WriteAllText(Path.Combine(Dossier,"repere"),"");
File.SetLastWriteTime(Path.Combine(Dossier,"repere"),new DateTime(2010,1,1));
// /d takes either a date or a file whose write time is used. Files older than 2010 are skipped, so
// only b.txt, written just now, is stored.
Lance("/zip=d1","/d=2010-01-01","c.txt","data");
Assert.Equal(new[]{"b.txt"},Entrees("d1.zip"));
Lance("/zip=d2","/d=repere","c.txt","data");
Assert.Equal(new[]{"b.txt"},Entrees("d2.zip"));
}

[Fact]
public void ListeAfficheLesNomsTriesSansEcrireDArchive()
{
// /l prints sorted names separated by "\n" with no final newline.
Assert.Equal("a.txt\nb.txt\nc.txt",Lance("/zip=l","/l","c.txt","data"));
Assert.False(File.Exists(Path.Combine(Dossier,"l.zip")));
}

[Fact]
public void ErreursSignalees()
{
// Each error message comes before the help text.
Assert.StartsWith("The zip file name is requested\nMZip\n",Lance("c.txt"));
Assert.StartsWith("Unrecognized parameter /x\nMZip\n",Lance("/zip=e","/x","c.txt"));
Assert.StartsWith("Cannot associate any date or file to rien\nMZip\n",
                  Lance("/zip=e","/d=rien","c.txt"));
Assert.False(File.Exists(Path.Combine(Dossier,"e.zip")));
// Une entrée absente, même vide, est signalée ; les autres sont stockées.
String Sortie=Lance("/zip=e","absent.txt","","c.txt");
Assert.Contains("Cannot find file absent.txt\n",Sortie);
Assert.Contains("Cannot find file \n",Sortie);
Assert.Equal(new[]{"c.txt"},Entrees("e.zip"));
}

[Fact]
public void FichierVerrouilleEchoueSeulEtLesAutresSontStockes()
{
String Sortie;
// The file stays open with FileShare.None while the child runs, so only c.txt fails. The run ends
// without "Abnormal" and the temporary file is gone.
using(new FileStream(Path.Combine(Dossier,"c.txt"),FileMode.Open,FileAccess.Read,FileShare.None))
  {
  Sortie=Lance("/zip=f","c.txt","data");
  }
Assert.Contains("c.txt ... failed.",Sortie);
Assert.DoesNotContain("Abnormal",Sortie);
Assert.Equal(new[]{"a.txt","b.txt"},Entrees("f.zip"));
Assert.False(File.Exists(Path.Combine(Dossier,"f.zip.mztemp")));
}

[Fact]
public void BZip2CompressePuisDecompresse()
{
// The input is 5500 highly repetitive bytes, so the compressed form must be smaller.
byte[] Donnees=System.Text.Encoding.UTF8.GetBytes(String.Concat(Enumerable.Repeat("MZip bzip2 ",500)));
MemoryStream Compresse=new MemoryStream();
BZip2.Compress(new MemoryStream(Donnees),Compresse,9);
Assert.True(Compresse.ToArray().Length<Donnees.Length);
MemoryStream Decompresse=new MemoryStream();
BZip2.Decompress(new MemoryStream(Compresse.ToArray()),Decompresse);
Assert.Equal(Donnees,Decompresse.ToArray());
Assert.Throws<ArgumentNullException>(() => BZip2.Compress(null,new MemoryStream(),9));
Assert.Throws<ArgumentNullException>(() => BZip2.Decompress(new MemoryStream(),null));
}

[Fact]
public void ReglesDeAnalyseCommande()
{
// DonneCle is case-sensitive and consumes a key once. DonneParametre takes the first /zip= and
// leaves /zip=b unused. SansCle and Inutilise return their items in order, then null.
AnalyseCommande ac=new AnalyseCommande(new[]{"/R","/zip=a","/zip=b","c","/x","d"});
Assert.False(ac.DonneCle("r"));
Assert.True(ac.DonneCle("R"));
Assert.False(ac.DonneCle("R"));
Assert.Equal("a",ac.DonneParametre("zip"));
Assert.Equal("c",ac.SansCle());
Assert.Equal("d",ac.SansCle());
Assert.Null(ac.SansCle());
Assert.Equal("/zip=b",ac.Inutilise());
Assert.Equal("/x",ac.Inutilise());
Assert.Null(ac.Inutilise());
}

}

}
