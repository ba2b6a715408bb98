namespace FMDatabase.Save;
