/*
 * Turns one block of GDB/MI output text into an MIOutput holding the out-of-band records and the
 * result record. ParseCmd splits the text into lines, strips a leading numeric token, sends lines
 * starting with '^' to ProcessMIResultRecord and every other non-empty line except the "(gdb)"
 * prompt to ProcessMIOOBRecord. Result lists and async payloads are read by recursive descent:
 * ProcessMIResults calls ProcessMIResult, which calls ProcessMIValue, which branches to
 * ProcessMITuple, ProcessMIList or TranslateCString. These share one FSB buffer and remove what
 * they read from its front, so each must leave the buffer at the first unread character for its
 * caller. Octal escapes in C strings are collected as bytes and decoded as UTF-8.
 */
using draleLia.iDebugger32.MI;
using System;
using System.Collections.Generic;
using System.Text;
namespace draleLia.iDebugger32.MI
{
    public class MICmdParser
    {
        /// <summary>
        /// Static, so every parser instance shares this one decoder; DecodeUTF8 is its only user
        /// here.
        /// </summary>
        public static Decoder Decoder = Encoding.GetEncoding("UTF-8").GetDecoder();
        public MICmdParser()
        {
        }
        /// <summary>
        /// Receives the line after its token and the '^' have been removed. The line must start
        /// with one of the result classes done, error, exit, running or connected, or an exception
        /// is thrown. Anything after the class is read as a comma-led result list, so
        /// "done,value=\"3\"" gives class done and one result, while a bare "running" gives none.
        /// </summary>
        private MIResultRecord ProcessMIResultRecord(string buffer, int id)
        {
            MIResultRecord miResultRecord = new MIResultRecord();
            miResultRecord.SetToken(id);
            if (buffer.StartsWith("done"))
            {
                miResultRecord.SetResultClass("done");
                buffer = buffer.Remove(0, "done".Length);
            }
            else
            {
                if (buffer.StartsWith("error"))
                {
                    miResultRecord.SetResultClass("error");
                    buffer = buffer.Remove(0, "error".Length);
                }
                else
                {
                    if (buffer.StartsWith("exit"))
                    {
                        miResultRecord.SetResultClass("exit");
                        buffer = buffer.Remove(0, "exit".Length);
                    }
                    else
                    {
                        if (buffer.StartsWith("running"))
                        {
                            miResultRecord.SetResultClass("running");
                            buffer = buffer.Remove(0, "running".Length);
                        }
                        else
                        {
                            if (!buffer.StartsWith("connected"))
                            {
                                throw new Exception("the return from GDB is invalid.");
                            }
                            miResultRecord.SetResultClass("connected");
                            buffer = buffer.Remove(0, "connected".Length);
                        }
                    }
                }
            }
            // Text after the class that does not start with a comma is ignored.
            if (buffer.Length > 0 && buffer[0] == ',')
            {
                buffer = buffer.Remove(0, 1);
                miResultRecord.SetMIResults(this.ProcessMIResults(new FSB(buffer)));
            }
            return miResultRecord;
        }
        /// <summary>
        /// Chooses the record type from the first character: '*', '+' and '=' give exec, status and
        /// notify async records, and '~', '@' and '&amp;' give console, target and log stream
        /// records. Any other first character wraps the whole line, unchanged and with a newline
        /// appended, as target stream output. The caller only passes non-empty lines, which
        /// buffer[0] relies on.
        /// </summary>
        private MIOOBRecord ProcessMIOOBRecord(string buffer, int id)
        {
            MIOOBRecord result = null;
            char c = buffer[0];
            if (c == '*' || c == '+' || c == '=')
            {
                buffer = buffer.Remove(0, 1);
                MIAsyncRecord mIAsyncRecord = null;
                if (c != '*')
                {
                    if (c != '+')
                    {
                        if (c == '=')
                        {
                            mIAsyncRecord = new MINotifyAsyncOutput();
                        }
                    }
                    else
                    {
                        mIAsyncRecord = new MIStatusAsyncOutput();
                    }
                }
                else
                {
                    mIAsyncRecord = new MIExecAsyncOutput();
                }
                mIAsyncRecord.SetToken(id);
                // The async class runs up to the first comma; for "stopped,reason=\"x\"" the class
                // is stopped and the results are read from reason=\"x\".
                int commaIndex = buffer.IndexOf(',');
                if (commaIndex != -1)
                {
                    mIAsyncRecord.SetAsyncClass(buffer.Substring(0, commaIndex));
                    buffer = buffer.Remove(0, commaIndex + 1);
                }
                else
                {
                    // With no comma the whole rest is the class, and the results are parsed from
                    // an empty buffer, where ProcessMIResult's fallback still builds one result.
                    mIAsyncRecord.SetAsyncClass(buffer.Trim());
                    buffer = "";
                }
                mIAsyncRecord.SetMIResults(this.ProcessMIResults(new FSB(buffer)));
                result = mIAsyncRecord;
            }
            else
            {
                if (c == '~' || c == '@' || c == '&')
                {
                    buffer = buffer.Remove(0, 1);
                    MIStreamRecord mIStreamRecord = null;
                    if (c != '&')
                    {
                        if (c != '@')
                        {
                            if (c == '~')
                            {
                                mIStreamRecord = new MIConsoleStreamOutput();
                            }
                        }
                        else
                        {
                            mIStreamRecord = new MITargetStreamOutput();
                        }
                    }
                    else
                    {
                        mIStreamRecord = new MILogStreamOutput();
                    }
                    // The opening quote is dropped here because TranslateCString expects to start
                    // just after it.
                    if (buffer.Length > 0 && buffer[0] == '"')
                    {
                        buffer = buffer.Remove(0, 1);
                    }
                    mIStreamRecord.SetCString(this.TranslateCString(new FSB(buffer)));
                    result = mIStreamRecord;
                }
                else
                {
                    MIStreamRecord mIStreamRecord = new MITargetStreamOutput();
                    mIStreamRecord.SetCString(buffer + "\n");
                    result = mIStreamRecord;
                }
            }
            return result;
        }
        /// <summary>
        /// Reads results separated by commas and stops at the first character after a result that
        /// is not a comma, such as '}' or ']', leaving it for the caller to consume.
        /// </summary>
        private MIResult[] ProcessMIResults(FSB buffer)
        {
            List<MIResult> list = new List<MIResult>();
            MIResult mIResult = this.ProcessMIResult(buffer);
            if (mIResult != null)
            {
                list.Add(mIResult);
            }
            while (buffer.Length() > 0 && buffer.CharAt(0) == ',')
            {
                buffer.DeleteCharAt(0);
                mIResult = this.ProcessMIResult(buffer);
                if (mIResult != null)
                {
                    list.Add(mIResult);
                }
            }
            return list.ToArray();
        }
        /// <summary>
        /// A result is taken as name=value only if it starts with a letter and an '=' appears
        /// somewhere later in the buffer. Otherwise the whole remaining buffer becomes the variable
        /// with an empty MIConst, and the buffer is emptied, which also ends any enclosing loop.
        /// </summary>
        private MIResult ProcessMIResult(FSB buffer)
        {
            MIResult mIResult = new MIResult();
            int eqIndex;
            if (buffer.Length() > 0 && char.IsLetter(buffer.CharAt(0)) && (eqIndex = buffer.IndexOf('=')) != -1)
            {
                mIResult.SetVariable(buffer.SubString(0, eqIndex - 1));
                buffer.Delete(0, eqIndex + 1);
                mIResult.SetMIValue(this.ProcessMIValue(buffer));
            }
            else
            {
                mIResult.SetVariable(buffer.toString());
                mIResult.SetMIValue(new MIConst());
                buffer.SetLength(0);
            }
            return mIResult;
        }
        /// <summary>
        /// Returns null without consuming anything when the next character does not open a tuple,
        /// list or C string; ProcessMIList relies on that null to retry the element as a result.
        /// </summary>
        private MIValue ProcessMIValue(FSB buffer)
        {
            MIValue result = null;
            if (buffer.Length() > 0)
            {
                if (buffer.CharAt(0) == '{')
                {
                    buffer.DeleteCharAt(0);
                    result = this.ProcessMITuple(buffer);
                }
                else
                {
                    if (buffer.CharAt(0) == '[')
                    {
                        buffer.DeleteCharAt(0);
                        result = this.ProcessMIList(buffer);
                    }
                    else
                    {
                        if (buffer.CharAt(0) == '"')
                        {
                            buffer.DeleteCharAt(0);
                            MIConst mIConst = new MIConst();
                            mIConst.SetCString(this.TranslateCString(buffer));
                            result = mIConst;
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Called after '{' is removed; reads results until '}' and consumes that brace. "{}" gives
        /// an empty result array rather than null.
        /// </summary>
        private MIValue ProcessMITuple(FSB buffer)
        {
            MITuple mITuple = new MITuple();
            MIResult[] mIResults = null;
            while (buffer.Length() > 0 && buffer.CharAt(0) != '}')
            {
                mIResults = this.ProcessMIResults(buffer);
            }
            if (buffer.Length() > 0 && buffer.CharAt(0) == '}')
            {
                buffer.DeleteCharAt(0);
            }
            if (mIResults == null)
            {
                mIResults = new MIResult[0];
            }
            mITuple.SetMIResults(mIResults);
            return mITuple;
        }
        /// <summary>
        /// Called after '[' is removed. Each element is tried first as a bare value and then as
        /// name=value, and the two kinds go into separate arrays, so their order relative to each
        /// other is not kept. The separating commas and the closing ']' are consumed.
        /// </summary>
        private MIValue ProcessMIList(FSB buffer)
        {
            MIList mIList = new MIList();
            List<MIValue> values = new List<MIValue>();
            List<MIResult> results = new List<MIResult>();
            while (buffer.Length() > 0 && buffer.CharAt(0) != ']')
            {
                MIValue mIValue = this.ProcessMIValue(buffer);
                if (mIValue != null)
                {
                    values.Add(mIValue);
                }
                else
                {
                    MIResult mIResult = this.ProcessMIResult(buffer);
                    if (mIResult != null)
                    {
                        results.Add(mIResult);
                    }
                }
                if (buffer.Length() > 0 && buffer.CharAt(0) == ',')
                {
                    buffer.DeleteCharAt(0);
                }
            }
            if (buffer.Length() > 0 && buffer.CharAt(0) == ']')
            {
                buffer.DeleteCharAt(0);
            }
            MIValue[] mIValues = values.ToArray();
            MIResult[] mIResults = results.ToArray();
            mIList.SetMIValues(mIValues);
            mIList.SetMIResults(mIResults);
            return mIList;
        }
        /// <summary>
        /// Converts the collected octal-escape bytes to text; the bytes 0xC3 0xA9, written as
        /// \303\251, give é.
        /// </summary>
        private string DecodeUTF8(byte[] codes)
        {
            int charCount = MICmdParser.Decoder.GetCharCount(codes, 0, codes.Length);
            char[] chars = new char[charCount];
            MICmdParser.Decoder.GetChars(codes, 0, codes.Length, chars, 0);
            return new string(chars);
        }
        /// <summary>
        /// Reads a C string whose opening quote is already removed, up to and including the
        /// unescaped closing quote. Everything read is removed from buffer. escaped marks a pending
        /// backslash and closed the closing quote.
        /// </summary>
        private string TranslateCString(FSB buffer)
        {
            bool escaped = false;
            bool closed = false;
            string text = "";
            string octalDigits = "";
            // Holds bytes from consecutive octal escapes so that a character spread over several
            // bytes is decoded in one call.
            List<byte> pendingBytes = new List<byte>();
            int index;
            for (index = 0; index < buffer.Length() && !closed; index++)
            {
                char c = buffer.CharAt(index);
                if (c == '\\')
                {
                    if (escaped)
                    {
                        text += c.ToString();
                        escaped = false;
                    }
                    else
                    {
                        escaped = true;
                        octalDigits = ""; ;
                        // An octal escape needs the backslash to be followed by three more
                        // characters inside the buffer. Nearer the end, the pending bytes are
                        // flushed and the next character decides what the backslash means.
                        if (index + 3 < buffer.Length())
                        {
                            // Counts the digits among the next three characters; only when all
                            // three are digits is the escape taken as octal, so \101 gives byte
                            // 65.
                            for (int i = index + 1; i <= index + 3; i++)
                            {
                                char escapeChar = buffer.CharAt(i);
                                if (char.IsDigit(buffer.CharAt(i)))
                                {
                                    octalDigits += escapeChar.ToString();
                                }
                            }
                            if (octalDigits.Length == 3)
                            {
                                pendingBytes.Add(Convert.ToByte(octalDigits, 8));
                                // Decoding waits while another backslash follows directly, so
                                // \303\251 is decoded as one two-byte sequence instead of as two
                                // invalid halves.
                                if (index + 4 >= buffer.Length() || buffer.CharAt(index + 4) != '\\')
                                {
                                    text += this.DecodeUTF8(pendingBytes.ToArray());
                                    pendingBytes.Clear();
                                }
                                // Skips the three digits; the loop increment then moves past the
                                // last of them.
                                index += 3;
                                octalDigits = "";
                                escaped = false;
                            }
                            else
                            {
                                // Not an octal escape, so bytes gathered so far are flushed first
                                // to keep the text in order. escaped stays set and the next character
                                // decides.
                                if (pendingBytes.Count > 0)
                                {
                                    text += this.DecodeUTF8(pendingBytes.ToArray());
                                    pendingBytes.Clear();
                                }
                                octalDigits = "";
                            }
                        }
                        else
                        {
                            if (pendingBytes.Count > 0)
                            {
                                text += this.DecodeUTF8(pendingBytes.ToArray());
                                pendingBytes.Clear();
                                octalDigits = "";
                            }
                        }
                    }
                }
                else
                {
                    if (c == '"')
                    {
                        if (escaped)
                        {
                            text += c.ToString();
                            escaped = false;
                        }
                        else
                        {
                            closed = true;
                        }
                    }
                    else
                    {
                        // Other escapes are kept as written: backslash-n stays as the two
                        // characters backslash and n, which is why readers of this output look for
                        // "\\n" and "\\t" literally.
                        if (escaped)
                        {
                            text += "\\";
                        }
                        text += c.ToString();
                        escaped = false;
                    }
                }
            }
            // index already points past the closing quote, so the quote is consumed too.
            buffer.Delete(0, index);
            return text;
        }
        public MIOutput ParseCmd(string buffer)
        {
            MIOutput mIOutput = new MIOutput();
            MIResultRecord aRecord = null;
            List<MIOOBRecord> oobRecords = new List<MIOOBRecord>(1);
            int token = -1;
            string[] lines = buffer.Split(new char[]{'\n'});
            mIOutput.SetOriTxt(buffer);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // A leading run of digits is the token. A token too large for Int32 is ignored.
                // token is not reset for each line, so a line without its own token gets the last
                // token seen, or -1 before any.
                if (line.Length > 0 && char.IsDigit(line[0]))
                {
                    int j;
                    for (j = 1; j < line.Length; j++)
                    {
                        if (!char.IsDigit(line[j]))
                        {
                            break;
                        }
                    }
                    string s = line.Substring(0, j);
                    try
                    {
                        token = Convert.ToInt32(s);
                    }
                    catch (Exception)
                    {
                    }
                    line = line.Remove(0, j);
                }
                if (line.Length > 0)
                {
                    if (line[0] == '^')
                    {
                        line = line.Remove(0, 1);
                        // Only the last '^' line is kept; an earlier result record in the same
                        // block is replaced.
                        aRecord = ProcessMIResultRecord(line, token);
                        continue;
                    }
                    // Prompt lines produce no record.
                    if (line.StartsWith("(gdb)"))
                    {
                        continue;
                    }
                    MIOOBRecord mIOOBRecord = this.ProcessMIOOBRecord(line, token);
                    if (mIOOBRecord != null)
                    {
                        oobRecords.Add(mIOOBRecord);
                    }
                }
            }
            mIOutput.SetMIOOBRecords(oobRecords.ToArray());
            mIOutput.SetMIResultRecord(aRecord);
            mIOutput.Reindex();
            return mIOutput;
        }
    }
}
