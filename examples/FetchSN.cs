// The calling program's part: prints as many fetches as asked (1 by default) or a test result.
#:project ../src/SNReader.csproj
using Dalbera.MES.SN.Util;

ISNReader reader = new SNReader();
if (args.Length > 1 && args[0] == "test")
{
    Print(reader.Test_FetchNextSN(int.Parse(args[1])));
}
else
{
    for (int i = args.Length > 0 ? int.Parse(args[0]) : 1; i > 0; i--)
    {
        Print(reader.FetchNextSN());
    }
}

static void Print(MessageResult result)
{
    Console.WriteLine(result.Result + "\t" + result.SN);
}
