/// <summary>The program page MAIN01, granted by the database seed.</summary>
[Program("MAIN01")]
public partial class Modules_Main_Default : ProjBasePage
{
}
