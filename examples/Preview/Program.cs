using System;
using DsEtlPlus.DSC;
using ds.tools.lib;

// Usage: Preview <DataSource_Type> <connection string> <query>
if (args.Length != 3)
{
    Console.Error.WriteLine("usage: Preview <DataSource_Type> <connection string> <query>");
    return 1;
}

DataSource_Type type = Enum.Parse<DataSource_Type>(args[0], true);
Console.WriteLine(DSCPreviewShow.GetData(type, args[1], args[2]));
return 0;
