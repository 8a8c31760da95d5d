// リーダークラスの呼び出し例: コマンドラインのポートを開き、標準入力の要求URLを一行ずつ処理して応答のJSONを出力する。
using System;
using BRIVOVAN;

namespace Example
{
    public class Program
    {
        public static int Main(string[] args)
        {
            RsClass_RWLU300x reader = new RsClass_RWLU300x();
            // When no port is given, or InitHttpApi returns false, the error goes to standard
            // error and the program exits with code 1 before reading any input.
            if (args.Length < 1 || !reader.InitHttpApi(args[0]))
            {
                Console.Error.WriteLine("cannot open the serial port " + (args.Length > 0 ? args[0] : "(none given)"));
                return 1;
            }
            String line;
            while ((line = Console.ReadLine()) != null)
            {
                String response = "";
                // Each input line is one request URL; the response filled by ProcessHttpApi is
                // printed even when it stays empty.
                reader.ProcessHttpApi(line, ref response);
                Console.WriteLine(response);
            }
            return 0;
        }
    }
}
