/*
 * Builds or updates a zip archive from files and directories named on the command line. Main reads
 * switches through AnalyseCommande, where each lookup consumes the first matching unused argument,
 * so any argument left over is rejected. TraiteEntree and TraiteRepertoire walk the inputs,
 * recursing into directories and collecting NomsFichier pairs in the static sorted ListeFichiers.
 * The list is then either printed or written into a temporary .mztemp archive, optionally after
 * the old archive's unreplaced entries, and that file finally takes the zip file's name.
 */
using System;
using System.IO;
using System.Collections;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace MZip
{

// analyseur de commande.

public class AnalyseCommande
{

/// <summary>
/// Utilise[i] marks Args[i] as consumed; every lookup skips consumed arguments and marks the one it
/// returns, so each argument is handed out at most once.
/// </summary>
private bool[] Utilise;
private int NombreCommandes;
private String[] Args;

// construit un analyseur de commandes à partir d'un tableau d'arguments

public AnalyseCommande(String[] Args)
{
NombreCommandes=Args.Length;
Utilise=new bool[NombreCommandes];
for(int i=0;i<NombreCommandes;i++) Utilise[i]=false;
this.Args=Args;
}

// donne le premier commande qu'on n'a pas demandé

public String Inutilise()
{
// Main calls this last, so a non-null result is an argument no lookup accepted, such as a second
// "/a".
for(int i=0;i<NombreCommandes;i++)
  {
  if(!Utilise[i])
    {
    Utilise[i]=true;
    return Args[i];
    }
  }
return null;
}

// donne le premier argument sans slash

public String SansCle()
{
// Main calls this until it returns null, collecting every positional name in command-line order.
for(int i=0;i<NombreCommandes;i++)
  {
  if(Utilise[i]) continue;
  if(Args[i].StartsWith("/")) continue;
  Utilise[i]=true;
  return Args[i];
  }
return null;
}

// donne vrai si une commande particulière était fournie

public bool DonneCle(String Candidate)
{
// The comparison is exact and case-sensitive, so "/R" and "/r" are distinct switches.
String recherche="/"+Candidate;
for(int i=0;i<NombreCommandes;i++)
  {
  if(Utilise[i]) continue;
  if(Args[i]==recherche)
    {
    Utilise[i]=true;
    return true;
    }
  }
return false;
}

// donne la valeur d'un paramètre ou null si non trouvé.

public String DonneParametre(String Candidate)
{
// Example: with Candidate "zip", "/zip=out" matches the prefix "/zip=" and "out" is returned; a
// later duplicate stays unconsumed for Inutilise to report.
String Recherche="/"+Candidate+"=";
for(int i=0;i<NombreCommandes;i++)
  {
  if(Utilise[i]) continue;
  String Argument=Args[i];
  if(Argument.StartsWith(Recherche))
    {
    Utilise[i]=true;
    return Argument.Substring(Recherche.Length);
    }
  }
return null;
}

}

/// <summary>
/// Pairs the name an entry gets inside the archive (NomReduit) with the path the file is read from
/// (NomChemin).
/// </summary>
class NomsFichier
{
public String NomReduit;
public String NomChemin;
}

class MZip
{
/// <summary>
/// Keyed by the upper-cased cleaned entry name, so names differing only in case share one slot; the
/// list and the archive follow key order.
/// </summary>
private static SortedList ListeFichiers=new SortedList();

private static bool Relatif=false;

private static bool CheminComplet=false;

/// <summary>
/// Directory nesting depth; only the outermost TraiteRepertoire call (depth 1) sets RepertoireBase.
/// </summary>
private static int RecursionRepertoire=0;

private static String RepertoireBase="";

private static String CheminCompletZip;

private static String CheminCompletDerive;

/// <summary>
/// Files last written before this are skipped; DateTime.MinValue, used when /d is absent, lets
/// every file through.
/// </summary>
private static DateTime Depart;

private static void Discours()
{
Console.Write(
"MZip\n"
+"Zip archive creating and updating utility.\n"
+"Syntax:\n"
+"MZip /zip=Zip file name [/a] [/d=date or file name] [/r|R] [/l] file(s) or\n"
+"directory(ies) name(s)\n"
+"/zip=Name of the file to create or update\n"
+"/a if present and if the zip file exists, its contents is merged with\n"
+"the new files otherwise, a new zip file is created.\n"
+"/d=date/time The files are stored to the zip archive if they were modified\n"
+"after this date/time.\n"
+"A file name can be given instead of a date. In this case the date/time when the\n"
+"file was last modified is used as a starting date for storing files.\n"
+"If a date/time is given, its format depends on the language settings of\n"
+"the computer and can be any usual format for a date/time such as 1/1/2000 8:00.\n"
+"If a date such as 10:30 is given it means today at 10:30.\n"
+"[/l] tells the program only to list the files, not to store them.\n"
+"/r means to store the relative directory of the files when a directory name\n"
+"is given, and the absolute path name when a file name is given.\n"
+"/R means to store the absolute path of the files in any case.\n"
+"This program is provided on an \"AS-IS\" basis. You can use it freely but\n"
+"at your own risks. The author is not liable for any direct\n"
+"or indirect damage caused by the program."
);
}

/// <summary>
/// Rebuilds the full path from the root down, taking each component from Directory.GetDirectories
/// on the parent, so it has the spelling the file system lists rather than the one typed.
/// </summary>
private static String NomCompletRepertoire(DirectoryInfo Repertoire)
{
String Chemin=Repertoire.FullName;
// A directory with no parent is a root such as "C:\" or "/"; the recursion stops there and returns
// its upper-cased name without the trailing separator ("C:" or "").
if(Repertoire.Parent==null)
  {
  return Chemin.ToUpper().Substring(0,Chemin.Length-1);
  }
Chemin=NomCompletRepertoire(Repertoire.Parent)+Path.DirectorySeparatorChar+
Path.GetFileName(Directory.GetDirectories(Repertoire.Parent.FullName,
                                          Repertoire.Name  )[0]);
return Chemin;
}

private static String CalculeNomCompletFichier(FileInfo InfosFichier)
{
// Rebuilt directory path plus the file name as Directory.GetFiles lists it; callers upper-case
// this to compare files by path.
String Chemin;
Chemin=NomCompletRepertoire(InfosFichier.Directory)+Path.DirectorySeparatorChar+
       Path.GetFileName(Directory.GetFiles(InfosFichier.Directory.FullName,
                                           InfosFichier.Name  )[0]);
return Chemin;
}

private static void TraiteRepertoire(String NomChemin,String NomReduit)
{
RecursionRepertoire++;

if(RecursionRepertoire==1)
  {
  RepertoireBase=NomChemin;
  if(RepertoireBase.EndsWith(Path.DirectorySeparatorChar))
    RepertoireBase=RepertoireBase.Substring(0,RepertoireBase.Length-1);
  }

String[] ListeEntrees=Directory.GetFileSystemEntries(NomChemin);
foreach(String Entree in ListeEntrees)
  {
  FileInfo InfosFichier=new FileInfo(Entree);
  String CheminFichier;
  String NomNettoye;
  // FileInfo.Exists is true only for files, so subdirectories take the else branch with their path
  // as both names, and TraiteEntree then recurses into them.
  bool GererNomReduit=InfosFichier.Exists;
  if(GererNomReduit)
    {
    CheminFichier=CalculeNomCompletFichier(InfosFichier);
    if(CheminComplet)
      {
      NomNettoye=CheminFichier;
      }
    else
      {
      if(Relatif)
        {
        // Example: with base "C:\Data" and file "C:\Data\Sub\a.txt", Substring(8) leaves
        // "Sub\a.txt".
        NomNettoye=CheminFichier.Substring(RepertoireBase.Length+1);
        }
      else
        {
        // Only the bare name is kept, so same-named files in different subdirectories share one
        // key and the last one visited wins.
        NomNettoye=InfosFichier.Name;
        }
      }
    }
  else
    {
    CheminFichier=NomNettoye=Entree;
    }
  TraiteEntree(CheminFichier,NomNettoye);
  }

RecursionRepertoire--;
}


/// <summary>
/// Main calls this with NomChemin null and the name as typed; TraiteRepertoire passes the path it
/// already resolved.
/// </summary>
private static void TraiteEntree(String NomChemin, String NomReduit)
{
if(NomChemin==null)    // un fichier sans nom complet ou un répertoire
  {
  if(File.Exists(NomReduit))
    {
    FileInfo InfosFichier=new FileInfo(NomReduit);
    if(InfosFichier.LastWriteTime<Depart) return;
    NomChemin=CalculeNomCompletFichier(InfosFichier);
    // A file named directly has no base directory, so /r stores its full path just as /R does.
    if(Relatif || CheminComplet)
      {
      NomReduit=NomChemin;
      }
    else
      {
      NomReduit=Path.GetFileName(NomChemin);
      }
    }
  else
    {
    if(Directory.Exists(NomReduit))
      {
      DirectoryInfo InfosRepertoire=new DirectoryInfo(NomReduit);
      NomChemin=InfosRepertoire.FullName;
      NomReduit=NomChemin;
      }
    else
      {
      // Caught in Main, which prints "Cannot find file" and goes on with the next name.
      throw(new Exception("File not found"));
      }
    }
  }

if(File.Exists(NomChemin))
  {
  FileInfo InfosFichier=new FileInfo(NomChemin);
  // This filter also covers files reached through directories, which are not dated earlier.
  if(InfosFichier.LastWriteTime<Depart) return;
  NomsFichier Noms=new NomsFichier();
  Noms.NomChemin=NomChemin;
  Noms.NomReduit=ZipEntry.CleanName(NomReduit);
  if(Noms.NomChemin.ToUpper()==CheminCompletZip)    // ne pas prendre le fichier de destination
    {
    return;
    }
  if(Noms.NomChemin.ToUpper()==CheminCompletDerive) // ne pas prendre le fichier dérivé
    {
    return;
    }
  // The indexer adds or replaces, so a duplicate key overwrites the earlier file instead of
  // throwing.
  ListeFichiers[Noms.NomReduit.ToUpper()]=Noms;
  return;
  }

if(Directory.Exists(NomChemin))
  {
  TraiteRepertoire(NomChemin,NomReduit);
  }
}


public static void Main(String[] args)
{
ArrayList Entrees=new ArrayList();
// One 1 MiB buffer is shared by the merge copy and the file copy; each read below takes at most
// its length.
byte[] BufTransfert=new byte[1048576];

AnalyseCommande ac=new AnalyseCommande(args);

// The || short-circuits, so "/?" is only looked up when arguments exist.
if((args.Length==0) || ac.DonneCle("?"))
  {
  Discours();
  return;
  }

bool ListeSeulement=ac.DonneCle("l");
String NomFichierZip;
NomFichierZip=ac.DonneParametre("zip");
if((NomFichierZip==null) && (!ListeSeulement))
  {
  Console.WriteLine("The zip file name is requested");
  Discours();
  return;
  }

CheminCompletZip="";
CheminCompletDerive="";

if(NomFichierZip!=null)
  {
  // The suffix test ignores case: "a.ZIP" is kept, "a" becomes "a.zip".
  if(!NomFichierZip.ToUpper().EndsWith(".ZIP")) NomFichierZip+=".zip";
  try
    {
    // The FileInfo constructor throws on a malformed path; this object serves only as that check.
    FileInfo fi=new FileInfo(NomFichierZip);
    }
  catch(Exception )
    {
    Console.WriteLine("Bad file name : "+NomFichierZip);
    Discours();
    return;
    }

  FileInfo infos=new FileInfo(NomFichierZip);
  if(infos.Exists)
    {
    CheminCompletZip=CalculeNomCompletFichier(infos).ToUpper();
    }
  // A temporary file left by an earlier run is also excluded, since it may lie in a directory
  // being archived.
  infos=new FileInfo(NomFichierZip+".mztemp");
  if(infos.Exists)
    {
    CheminCompletDerive=CalculeNomCompletFichier(infos).ToUpper();
    }
  }
  
bool Fusion=ac.DonneCle("a");

String ArgumentDate;
ArgumentDate=ac.DonneParametre("d");
if(ArgumentDate==null)
  {
  Depart=DateTime.MinValue;
  }
else
  {
  try
    {
    // The value is tried as a date first, and only then as a file whose last write time becomes
    // the start.
    Depart=DateTime.Parse(ArgumentDate);
    }
  catch(Exception)
    {
    try
      {
      FileInfo InfosFichier=new FileInfo(ArgumentDate);
      if(!InfosFichier.Exists) throw(new Exception("File not found"));
      Depart=InfosFichier.LastWriteTime;
      }
    catch(Exception)
      {
      Console.WriteLine("Cannot associate any date or file to "+ArgumentDate);
      Discours();
      return;
      }
    }
  }

// /R is checked first and /r is then not looked up, so giving both leaves "/r" unconsumed and it
// is reported as unrecognized.
if(ac.DonneCle("R"))
  {
  CheminComplet=true;
  }
else
  {
  if(ac.DonneCle("r"))
    {
    Relatif=true;
    }
  }

String CetteEntree;
CetteEntree=ac.SansCle();
while(CetteEntree!=null)
  {
  Entrees.Add(CetteEntree);
  CetteEntree=ac.SansCle();
  }

String Inutilise;
Inutilise=ac.Inutilise();
if(Inutilise!=null)
  {
  Console.WriteLine("Unrecognized parameter "+Inutilise);
  Discours();
  return;
  }

foreach(String Entree in Entrees)
  {
  try
    {
    TraiteEntree(null,Entree);
    }
  catch(Exception )
    {
    // A directory that failed midway leaves the depth counter raised; it is reset so that the next
    // directory sets its own base.
    RecursionRepertoire=0;
    Console.WriteLine("Cannot find file "+Entree);
    }
  }

// Prints each stored entry name in key order, newline-separated, without a trailing newline.
if(ListeSeulement)
  {
  for(int i=0;i<ListeFichiers.Count;i++)
    {
    if(i!=0) Console.Write("\n");
    Console.Write(((NomsFichier)ListeFichiers.GetByIndex(i)).NomReduit);
    }
  return;
  }

FileStream nouveauStream;
ZipOutputStream archiveSortie;


try
  {
  // The archive is built in a separate .mztemp file, truncated if it exists, so the original zip
  // stays intact until the final move.
  nouveauStream=new FileStream(NomFichierZip+".mztemp",
                                FileMode.Create,
                                FileAccess.ReadWrite,
                                FileShare.None);

  archiveSortie=new ZipOutputStream(nouveauStream);
  archiveSortie.SetLevel(Deflater.BEST_COMPRESSION);
              
  if(Fusion)
    {
    FileInfo fi=new FileInfo(NomFichierZip);
    if(fi.Exists)
      {
      FileStream ancienStream=new FileStream(
                                    NomFichierZip,
                                    FileMode.Open,
                                    FileAccess.Read,
                                    FileShare.None);

      ZipInputStream archiveEntree=new ZipInputStream(ancienStream);

      ZipEntry entree=archiveEntree.GetNextEntry();
      while(entree!=null)
        {
        // Old entries whose name is also in ListeFichiers are dropped, so new files replace them
        // and all others are carried over.
        if(ListeFichiers[ZipEntry.CleanName(entree.Name).ToUpper()]!=null)
          {
          entree=archiveEntree.GetNextEntry();
          continue;
          }
        ZipEntry NouvelleEntree;
        // Each kept entry is rewritten with its old name, time and size, its data read
        // decompressed and recompressed at the new level.
        NouvelleEntree=new ZipEntry(ZipEntry.CleanName(entree.Name));
        NouvelleEntree.DateTime=entree.DateTime;
        NouvelleEntree.Size=entree.Size;
        archiveSortie.PutNextEntry(NouvelleEntree);
        // Example: a count of 2,500,000 is read in chunks of at most 1,048,576, 1,048,576 and
        // 402,848 bytes; a zero read ends the loop early.
        int RestantTransfert=(int)(archiveEntree.Length);
        while(RestantTransfert!=0)
          {
          int nombreLus=archiveEntree.Read(BufTransfert,0,
                       (RestantTransfert<BufTransfert.Length)?RestantTransfert:BufTransfert.Length);
          if(nombreLus == 0)
            {
            break;
            }
          archiveSortie.Write(BufTransfert,0,nombreLus);
          RestantTransfert-=nombreLus;
          }
        entree=archiveEntree.GetNextEntry();
        }
      // The old archive was opened with FileShare.None, so it must be closed before File.Delete
      // runs.
      ancienStream.Close();
      }
    }
  }
catch(Exception)
  {
  // Because this catch returns, archiveSortie and nouveauStream are definitely assigned for the
  // code below.
  Console.WriteLine("Cannot access file "+NomFichierZip);
  return;
  }

// Each file is caught on its own; a failure prints " failed." and the loop continues.
for(int i=0;i<ListeFichiers.Count;i++)
  {
  if(i!=0) Console.Write("\n");
  try
    {
    Console.Write("Adding file "+
                ((NomsFichier)ListeFichiers.GetByIndex(i)).NomChemin+" ...");
    ZipEntry entree=new ZipEntry(
                    ZipEntry.CleanName(
                    ((NomsFichier)ListeFichiers.GetByIndex(i)).NomReduit));
    FileInfo InfosFichier=new FileInfo(((NomsFichier)ListeFichiers.GetByIndex(i)).NomChemin);
    entree.DateTime=InfosFichier.LastWriteTime;
    entree.Size=InfosFichier.Length;
    // The file is opened before the header is written; if opening fails, no entry is left open in
    // the archive and " failed." is printed.
    FileStream fichierStream=new FileStream(
                     ((NomsFichier)ListeFichiers.GetByIndex(i)).NomChemin,
                                  FileMode.Open,
                                  FileAccess.Read,
                                  FileShare.Read);
    archiveSortie.PutNextEntry(entree);
    while(true)
      {
      int nombreLus=fichierStream.Read(BufTransfert,0,BufTransfert.Length);
      if(nombreLus == 0)
        {
        break;
        }
      archiveSortie.Write(BufTransfert,0,nombreLus);
      }
    fichierStream.Close();
    Console.Write(" done.");
    }
  catch(Exception )
    {
    Console.Write(" failed.");
    }
  }


try
  {
  // Finish writes the archive's closing records, and the streams are closed before the move
  // because the temporary file is held with FileShare.None.
  archiveSortie.Finish();
  archiveSortie.Close();
  nouveauStream.Close();
  try
    {
    // A failed delete is ignored; File.Move then throws because it does not overwrite an existing
    // file, and the message below is printed.
    File.Delete(NomFichierZip);
    }
  catch(Exception)
    {
    }
  File.Move(NomFichierZip+".mztemp",NomFichierZip);
  }
catch(Exception)
  {
  Console.Write("\nAbnormal closing of the file.");
  }
}

}

}
