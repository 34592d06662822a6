/*
 * Converts between a binary table file and a CSV file, choosing the direction from each
 * command-line file's extension. Export_cft XORs every byte with 16 and reads a fixed header of
 * column names and column type codes. It then writes each row's typed cells as CSV, quoting text
 * through GetEscapeData. Import_cft runs the other way: it gathers physical lines into CSV records
 * while the quote count is odd, splits them with AddNewDataLine and the quote-run helpers,
 * rebuilds the same binary layout and XORs it again. Both directions depend on the first two CSV
 * records, which carry the counts, the names and the type codes.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace win_cft
{
    class Program
    {
        /// <summary>
        /// Each argument is handled on its own, in order; a path with any other extension, or one
        /// that does not exist, is skipped without a message.
        /// </summary>
        static void Main(string[] args)
        {
            //读取文件路径
            for (int path_num = 0; path_num < args.Length; path_num++)
            {
                //获取拓展名，转成大写，判断拓展名(忽略大小写)还有检测文件是否存在
                if (Path.GetExtension(args[path_num]).ToUpper() == ".CFT" && File.Exists(args[path_num]))//获取拓展名判断是否为 .cft 结尾
                {
                    Console.WriteLine("解包：" + Path.GetFileName(args[path_num]));
                    // The CSV is written next to the input with the same base name, replacing any
                    // file already there.
                    Export_cft(args[path_num]);
                }
                else if (Path.GetExtension(args[path_num]).ToUpper() == ".CSV" && File.Exists(args[path_num]))//获取拓展名判断是否为 .csv 结尾
                {
                    Console.WriteLine("打包：" + Path.GetFileName(args[path_num]));
                    Import_cft(args[path_num]);
                }
            }
        }

        /// <summary>
        /// 输出CFT为UTF8的csv(删除MARGIN标识)
        /// </summary>
        /// <param name="filePath">cft文件路径</param>
        public static void Export_cft(string filePath)
        {
            //读取输入文件流
            FileStream inputFile = new FileStream(filePath, FileMode.Open);
            byte[] inputFileBytes = new byte[inputFile.Length];
            inputFile.Read(inputFileBytes, 0, inputFileBytes.Length);
            inputFile.Close();
            //解密
            for (int i = 0; i < inputFileBytes.Length; i++)
            {
                // XOR with 16 flips one bit, so applying it twice restores a byte; Import_cft uses
                // the same step to encode.
                inputFileBytes[i] = (byte)(inputFileBytes[i] ^ 16);
            }
            //生成解密临时数据
            MemoryStream tempDataStream = new MemoryStream(inputFileBytes);
            BinaryReader tempDataBinary = new BinaryReader(tempDataStream);

            //生成 CSV 输出文件流
            FileStream outputFile = new FileStream(Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + ".CSV"), FileMode.Create, FileAccess.Write);
            // Encoding.UTF8 makes the writer emit a byte order mark; the StreamReader in
            // Import_cft detects and drops it, so the first cell still parses as a number.
            StreamWriter outputFileWriter = new StreamWriter(outputFile, Encoding.UTF8);

            // BinaryReader reads little-endian, matching the BinaryWriter in Import_cft: 6 leading
            // bytes, then the column count and the row count as Int32.
            tempDataBinary.BaseStream.Position = 6;//跳过前 6 个字符
            int tableColumns = tempDataBinary.ReadInt32();//读取表头总列数
            int tableRows = tempDataBinary.ReadInt32();//读取表总行数
            ///写入表头
            //写入总列数
            outputFileWriter.Write(tableColumns.ToString());
            //写入表头(直接写入，分列符和无用0会在读取时处理)
            for (int i = 0; i < tableColumns; i++)
            {
                List<byte> exportByte = new List<byte>();
                byte nameByte;
                // Names are zero-terminated; the terminator is consumed but not added to the list.
                while ((nameByte = tempDataBinary.ReadByte()) != 0)
                {
                    exportByte.Add(nameByte);
                }
                string name = Encoding.GetEncoding("EUC-KR").GetString(exportByte.ToArray());
                GetEscapeData(ref name);
                outputFileWriter.Write("," + name);
                // Each name sits in a 64-byte slot: a 5-byte name uses 6 bytes with its
                // terminator, and skipping 63 - 5 = 58 lands on the next slot.
                tempDataBinary.BaseStream.Position += 63 - exportByte.Count;
            }
            // The name area always reserves 128 slots; with 10 columns the remaining 118 * 64 =
            // 7552 bytes are skipped.
            tempDataBinary.BaseStream.Position += (128 - tableColumns) * 64;//跳过表头的剩余列
            //写入横行标识符
            outputFileWriter.Write("\r\n{0}", tableRows);
            //读取列类型(既而跳过未定义内容)，并写入
            int[] columnTypes = new int[tableColumns];
            for (int i = 0; i < tableColumns; i++)
            {
                columnTypes[i] = tempDataBinary.ReadInt32();
                outputFileWriter.Write(",{0}", columnTypes[i]);
            }
            // The type area likewise holds 128 Int32 entries, 512 bytes in all.
            tempDataBinary.BaseStream.Position += (128 - tableColumns) * 4;//跳过行头的剩余列
            //写入换行
            outputFileWriter.Write("\r\n");
            //写入表体(换行)
            for (int row = 0; row < tableRows; row++)
            {
                // Each row starts with an Int32 id, written as the row's first CSV cell so
                // Import_cft can read it back from index 0.
                int rowId = tempDataBinary.ReadInt32();
                outputFileWriter.Write(rowId.ToString());//写入行标识符
                for (int column = 0; column < tableColumns; column++)
                {
                    // A type code outside 1 to 5 matches no case, so that cell reads no bytes and
                    // writes nothing.
                    switch (columnTypes[column])
                    {
                        //string
                        case 1:
                            // Text cells carry a UInt16 byte count followed by UTF-16LE bytes;
                            // "AB" is stored as 4 and then four bytes.
                            UInt16 strLength = tempDataBinary.ReadUInt16();
                            byte[] exportByte = tempDataBinary.ReadBytes(strLength);
                            string strWrite = Encoding.Unicode.GetString(exportByte);
                            GetEscapeData(ref strWrite);
                            outputFileWriter.Write(",{0}", strWrite);
                            // continue moves to the next column of the inner loop, not to the next
                            // row.
                            continue;
                        case 2:
                        case 3:
                            outputFileWriter.Write(",{0}", tempDataBinary.ReadInt32());
                            continue;
                        case 4:
                        case 5:
                            // Single values are written with a decimal point whatever the culture,
                            // so a decimal comma can't split one into two cells.
                            outputFileWriter.Write(",{0}", tempDataBinary.ReadSingle().ToString(CultureInfo.InvariantCulture));
                            continue;
                    }
                }
                // Rows end with CRLF, while line breaks inside quoted cells are written as they
                // were.
                outputFileWriter.Write("\r\n");
            }
            //输出文件流
            outputFileWriter.Flush();
            //释放文件流
            tempDataBinary.Close();
            tempDataStream.Close();
            outputFileWriter.Close();
            outputFile.Close();
        }

        /// <summary>
        /// 按照CSV类型输出到CFT文件
        /// </summary>
        /// <param name="filePath">CSV文件路径</param>
        public static void Import_cft(string filePath)
        {
            //读取文件
            StreamReader sr = new StreamReader(filePath);
            // Record 0 holds the column count and the names, record 1 the row count and the type
            // codes, and later records the rows.
            List<List<string>> inputData = new List<List<string>>();
            string tempLine = "";
            //处理文本
            while (true)
            {
                // ReadLine drops the line break, so a quoted cell that spans lines arrives in
                // pieces.
                string line = sr.ReadLine();
                //如果读取数据为空则停止读取
                if (line == null)
                {
                    break;
                }
                //输出添加内容，若不为0时加回车符
                if (tempLine == "")
                {
                    tempLine = line;
                }
                else
                {
                    // Pieces are rejoined with a single \n, so a cell that held \r\n comes back
                    // with \n only.
                    tempLine = tempLine + "\n" + line;
                }
                //分析非0判定为单元已无拓展行，生成新数据行
                if (IfOddQuote(tempLine) == false)
                {
                    inputData.Add(AddNewDataLine(tempLine));
                    tempLine = "";
                }
            }
            //关闭 CSV 输入文件流
            sr.Close();

            //首行读取表头列数
            int tableColumns = int.Parse(inputData[0][0]);
            //首列读取表总长度
            int tableRows = int.Parse(inputData[1][0]);
            //生成输出流
            MemoryStream outputDataStream = new MemoryStream();
            // BinaryWriter writes little-endian, the byte order Export_cft reads.
            BinaryWriter outputDataBinary = new BinaryWriter(outputDataStream);

            //输出字符
            outputDataBinary.Write(new byte[] { 0x73, 0x75, 0x00, 0x00, 0x00, 0x00 });//6个字符
            outputDataBinary.Write(tableColumns);//下一个int32数据
            outputDataBinary.Write(tableRows);//同上

            //写入表头名称
            for (int i = 1; i <= tableColumns; i++)//由于最开始是空值需要 +1
            {
                //读取表头
                byte[] name = Encoding.GetEncoding("EUC-KR").GetBytes(inputData[0][i]);//字符转 byte
                //写入表头名称
                outputDataBinary.Write(name);
                //划分文件数据
                outputDataBinary.Write((byte)0);//添加空值
                                                //将表头长度归于 64
                byte[] nullData = new byte[63 - name.Length];
                // A slot is the name bytes, one zero byte and 63 - length filler bytes, 64 in all:
                // a 5-byte name gets 58 filler bytes. Export_cft reads only up to the zero byte
                // and skips the filler.
                for (int j = 0; j < nullData.Length; j++)
                {
                    nullData[j] = 0x20;
                }
                //写入剩余无用数据
                outputDataBinary.Write(nullData);

            }
            //写入剩余无用数据
            outputDataBinary.Write(new byte[(128 - tableColumns) * 64]);

            //写入表头类型
            int[] columnTypes = new int[tableColumns];
            // Type codes come from record 1, shifted by one because its first cell is the row
            // count.
            for (int i = 0; i < tableColumns; i++)
            {
                columnTypes[i] = int.Parse(inputData[1][i + 1]);//首行首列不读(由于首行首列不存储数据)
                outputDataBinary.Write(columnTypes[i]);
            }
            //写入剩余无用数据
            outputDataBinary.Write(new byte[(128 - tableColumns) * 4]);

            //写入文件内容
            for (int row = 2; row < tableRows + 2; row++)//剔除首行首列与表头
            {
                // Rows are records 2 to tableRows + 1; extra records are ignored, and missing ones
                // make the indexing throw.
                outputDataBinary.Write(int.Parse(inputData[row][0]));

                //写入文件内容
                for (int column = 0; column < tableColumns; column++)
                {
                    switch (columnTypes[column])
                    {
                        case 1:
                            // The length prefix is the UTF-16 byte count, not the character count,
                            // as Export_cft expects for ReadBytes.
                            byte[] wString = Encoding.Unicode.GetBytes(inputData[row][column + 1]);
                            outputDataBinary.Write((UInt16)wString.Length);
                            outputDataBinary.Write(wString);
                            continue;
                        case 2:
                        case 3:
                            outputDataBinary.Write(int.Parse(inputData[row][column + 1]));
                            continue;
                        case 4:
                        case 5:
                            // The invariant culture reads the decimal point that Export_cft
                            // writes.
                            outputDataBinary.Write(float.Parse(inputData[row][column + 1], CultureInfo.InvariantCulture));
                            continue;
                    }
                }
            }
            //写入END
            outputDataBinary.Write(new byte[] { 0x45, 0x4e, 0x44 });
            // Flushing before ToArray puts every buffered byte, the trailer included, into the
            // array; Export_cft stops after the last row and never reads the trailer.
            outputDataBinary.Flush();

            //byte array 转 Mystream
            byte[] outputDataArray = outputDataStream.ToArray();
            //释放文件流
            outputDataBinary.Close();
            outputDataStream.Close();

            //加密
            for (int i = 0; i < outputDataArray.Length; i++)
            {
                // This is the same XOR with 16 as in Export_cft, so exporting the result undoes
                // it.
                outputDataArray[i] = (byte)(outputDataArray[i] ^ 16);
            }
            //输出 cft 到文件
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + ".CFT"), outputDataArray);
        }

        /// <summary>
        /// 若含有  , " \n  改为转义字符输出 " 号和匹配头尾 \n 号
        /// </summary>
        /// <param name="initialData">初始数据</param>
        public static void GetEscapeData(ref string initialData)
        {
            // The caller's string is replaced through ref; a field without these characters is
            // left as it is, so an empty string stays empty.
            if (initialData.Contains(',') || initialData.Contains('\"') || initialData.Contains('\r') || initialData.Contains('\n'))
            {
                // Fields with a comma, quote, CR or LF are quoted, and inner quotes are doubled. This
                // matches what AddNewDataLine and GetHandleData undo on import.
                initialData = string.Format("\"{0}\"", initialData.Replace("\"", "\"\""));
            }
        }

        /// <summary>
        /// 转义字符处理
        /// </summary>
        /// <param name="handleData">带处理数据</param>
        /// <returns>返回去转义字符后数据</returns>
        public static string GetHandleData(string handleData)
        {
            // An empty cell returns early because the check below reads the first character.
            if (handleData == "")
            {
                return "";
            }

            // An odd run of leading quotes marks a quoted cell: "a""b" loses its outer quotes to
            // give a""b, and then "" becomes ", giving a"b.
            if (IfOddStartQuote(handleData))
            {
                return handleData.Substring(1, handleData.Length - 2).Replace("\"\"", "\"");
            }else if (handleData[0] == '\"')
            {
                // An even leading run is stripped the same way, so "" becomes empty and """"
                // becomes a single ".
                handleData = handleData.Substring(1, handleData.Length - 2).Replace("\"\"", "\"");
                return handleData;//返回去转义字符后数据
            }

            return handleData;//返回原值
        }

        /// <summary>
        /// 加入输出数据
        /// </summary>
        /// <param name="newDataLine">初始行数据</param>
        /// <returns>返回数据行队列</returns>
        public static List<string> AddNewDataLine(string newDataLine)
        {
            List<string> list = new List<string>();

            //分割单行
            string[] dataArray = newDataLine.Split(',');
            //是否单行没有处理完毕
            bool tempStatus = false;
            //处理暂存
            string tempStr = "";
            //分析单行格子
            for (int i = 0; i < dataArray.Length; i++)
            {
                // While tempStatus is set, pieces belong to one quoted cell and are rejoined with
                // the commas that Split removed; for 1,"x,y",2 the pieces "x and y" join into
                // "x,y", which becomes x,y.
                if (tempStatus)
                {
                    tempStr = tempStr + "," + dataArray[i];
                    //单元状态检测
                    if (IfOddEndQuote(dataArray[i]))
                    {
                        list.Add(GetHandleData(tempStr));//加入数据
                        tempStatus = false;//设置为没有暂存数据
                    }
                }
                else
                {
                    //单元状态检测
                    if (IfOddStartQuote(dataArray[i]))
                    {
                        //若单元检测符合带转义字符单元
                        if (IfOddEndQuote(dataArray[i].Substring(1)))
                        {
                            // A cell such as "x" opens and closes in one piece. The opening quote
                            // can't close it too, so a lone " or """ piece is joined to the next.
                            list.Add(GetHandleData(dataArray[i]));//加入数据
                            tempStatus = false;//设置为没有暂存数据
                        }
                        else
                        {
                            // A quoted piece with no closing quote starts a stash that later
                            // pieces extend.
                            tempStatus = true;//设置为有数据暂存
                            tempStr = dataArray[i];
                        }
                    }
                    else
                    {
                        // A piece such as "" is not an open quote, so it lands here, and
                        // GetHandleData turns it into an empty cell.
                        list.Add(GetHandleData(dataArray[i]));//加入数据
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// 是否 " 符号为奇数个
        /// </summary>
        /// <param name="dataLine">待查询内容</param>
        /// <returns>返回值</returns>
        public static bool IfOddQuote(string dataLine)
        {
            //初始为 0 位置
            int quoteCount = 0;
            //遍历数据
            foreach (var item in dataLine)
            {
                // Doubled quotes add two to the count, so only an unclosed quoted cell leaves the
                // total odd.
                if (item == '\"')//如果符合条件 " 号
                {
                    quoteCount++;
                }
            }
            if ((quoteCount % 2) == 1)//若为奇数返回 true
            {
                return true;
            }
            else
            {
                return false;//返回 false
            }
        }

        /// <summary>
        /// 是否" 符号为起始数个
        /// </summary>
        /// <param name="dataCell">待查询内容</param>
        /// <returns>返回值</returns>
        public static bool IfOddStartQuote(string dataCell)
        {
            //初始为 0 位置
            int quoteCount = 0;
            //遍历数据
            foreach (var item in dataCell)
            {
                // Only the leading run counts: "x gives 1, a quoted start, while ""x gives 2, an
                // escaped quote rather than an opening one.
                if (item != '\"')//如果符合条件 " 号
                {
                    break;
                }
                quoteCount++;
            }
            if ((quoteCount % 2) == 1)//若为奇数返回 true
            {
                return true;
            }
            else
            {
                return false;//返回 false
            }
        }

        /// <summary>
        /// 是否" 符号为末尾数个
        /// </summary>
        /// <param name="dataCell">待查询内容</param>
        /// <returns>返回值</returns>
        public static bool IfOddEndQuote(string dataCell)
        {
            //初始为 0 位置
            int quoteCount = 0;
            //遍历数据--倒序
            for (int i = dataCell.Length - 1; i >= 0; i--)
            {
                if (dataCell[i] != '\"')//如果符合条件 " 号
                {
                    break;
                }
                // This mirrors IfOddStartQuote from the end of the cell. An odd trailing run means
                // a closing quote.
                quoteCount++;
            }
            // A trailing run of 1, as in y", or of 3, as in y""", closes a cell, while a run of 2,
            // as in y"", is an escaped quote inside it.
            if ((quoteCount % 2) == 1)//若为奇数返回 true
            {
                return true;
            }
            else
            {
                return false;//返回 false
            }
        }
    }
}
