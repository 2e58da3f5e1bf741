/*
 * Converts text in the Arabic script into a shaped character code and offers two formatting
 * helpers for other callers. WinToIran reverses the input (keeping each digit run in its own
 * order), then maps each character to a code of 128 plus an offset. For many letters the code is
 * adjusted by helpers that look at the output built so far and at the following character of the
 * reversed input. The helpers share one static list, filled once by Initialize under a lock, which
 * WinToIran calls before any helper reads it. HighLow turns text into two characters per input
 * character, and ReadyMessage fixes a string at exactly 16 characters.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;

namespace TorleTor
{
    /// <summary>
    /// Class PCCheckFunctions.
    /// </summary>
    public static class PCCheckFunctions
    {
        /// The chasban literals lock
        private static object _chasbanLiteralsLock = new object();

        /// The chasban literals
        private static ArrayList chasbanLiterals = new ArrayList();

        /// The is initialized
        private static bool _isInitialized = false;

        /// <summary> Initializes this instance. </summary>
        private static void Initialize()
        {
            // The same lock guards every later read of the list in the shape helpers, so a caller
            // never sees it while it is half filled.
            lock (_chasbanLiteralsLock)
            {
                // The flag is checked inside the lock, so when several threads call WinToIran at
                // once the list is still filled only once and never holds duplicates.
                if (!_isInitialized)
                {
                    // The list holds 27 Arabic-script letters and an underscore. AddAlef,
                    // SelectFromFourShape and SelectFromThreeShape test the next character of the
                    // reversed sentence against it to pick a code.
                    chasbanLiterals.Add('ب');
                    chasbanLiterals.Add('پ');
                    chasbanLiterals.Add('ت');
                    chasbanLiterals.Add('ث');
                    chasbanLiterals.Add('ج');
                    chasbanLiterals.Add('چ');
                    chasbanLiterals.Add('ح');
                    chasbanLiterals.Add('خ');
                    chasbanLiterals.Add('س');
                    chasbanLiterals.Add('ش');
                    chasbanLiterals.Add('ص');
                    chasbanLiterals.Add('ض');
                    chasbanLiterals.Add('ط');
                    chasbanLiterals.Add('ظ');
                    chasbanLiterals.Add('ع');
                    chasbanLiterals.Add('غ');
                    chasbanLiterals.Add('ف');
                    chasbanLiterals.Add('ق');
                    chasbanLiterals.Add('ك');
                    chasbanLiterals.Add('ک');
                    chasbanLiterals.Add('گ');
                    chasbanLiterals.Add('ل');
                    chasbanLiterals.Add('م');
                    chasbanLiterals.Add('ن');
                    chasbanLiterals.Add('ه');
                    chasbanLiterals.Add('ي');
                    chasbanLiterals.Add('ی');
                    chasbanLiterals.Add('_');
                    // Set last, still inside the lock, so the flag is true only once all 28
                    // entries are in the list.
                    _isInitialized = true;
                }
            }
        }

        /// <summary> Determines whether [is blank] [the specified text]. </summary>
        /// <param name="text"> The text. </param>
        /// <returns><c>true</c> if [is blank] [the specified text]; otherwise, <c>false</c> .</returns>
        private static bool IsBlank(string text)
        {
            bool isBlank = false;
            // True when the output so far is empty, ends in a space, or ends in a code from 128 to
            // 137. That range is exactly the digit codes WinToIran writes (128 + 0 to 128 + 9), so
            // a letter that comes right after a space, a digit or the start of the output counts
            // as standing alone.
            if (text == string.Empty || ((text != string.Empty) && ((text[text.Length - 1] == ' ') || ((text[text.Length - 1] >= 128) && (text[text.Length - 1] <= 137)))))
            {
                isBlank = true;
            }

            return isBlank;
        }

        /// <summary> Reverses the string. </summary>
        /// <param name="text"> The text. </param>
        /// <returns> => نمايش متن . </returns>
        private static string ReverseString(string text)
        {
            // Builds the reversed string one character at a time, but copies each run of digits
            // forward so numbers keep their order. Example: "ab12c" gives "c12ba".
            bool isNumber = false;
            int startIndex = 0;
            int i;
            int endIndex = 0;
            int num = 0;
            string temp = string.Empty;
            // Empty input returns at once, so the loop below never indexes into an empty string.
            if (text == string.Empty)
            {
                return temp;
            }

            // The loop moves j from the end toward the start. The inner digit scan can move j
            // further left, and the j++ below leaves j on the leftmost digit of the run, so the
            // outer j-- then carries on past the run.
            for (int j = text.Length - 1; j >= 0; j--)
            {
                endIndex = j;
                // Each character is parsed on its own, so only single characters that int.TryParse
                // accepts, such as '0' to '9', count as part of a run. Signs and spaces stop it.
                while (int.TryParse(text[j].ToString(), out num))
                {
                    isNumber = true;
                    j--;
                    // A run that reaches the start of the string stops here. j is -1, and the j++
                    // below brings it back to 0 so the copy starts at index 0.
                    if (j == -1)
                    {
                        break;
                    }
                }

                if (isNumber)
                {
                    // j now points one place left of the run. Moving it back makes startIndex the
                    // run's first digit and endIndex its last, and the copy goes left to right.
                    j++;
                    startIndex = j;
                    for (i = startIndex; i <= endIndex; i++)
                    {
                        temp = temp + text[i].ToString();
                    }

                    isNumber = false;
                }
                else
                {
                    // A character that is not a digit is appended as is, so all other text ends up
                    // in reverse order.
                    temp = temp + text[j].ToString();
                }
            }

            return temp;
        }

        /// <summary> Adds the alef. </summary>
        /// <param name="inputCharacter"> The input character. </param>
        /// <param name="sentence"> The sentence. </param>
        /// <param name="index"> The index. </param>
        /// <returns> => نمايش متن . </returns>
        private static string AddAlef(char inputCharacter, string sentence, int index)
        {
            string value = inputCharacter.ToString();
            // When alef is the last character of the reversed sentence there is no following
            // character to test, so the base code comes back unchanged.
            if (sentence.Length <= index + 1)
            {
                return value;
            }

            lock (_chasbanLiteralsLock)
            {
                // Because the sentence was reversed, index + 1 is the character that comes before
                // alef in the original text. If that character is in the shared list, the code is
                // raised by one, for example 144 becomes 145.
                if (chasbanLiterals.Contains(sentence[index + 1]))
                {
                    value = (char)(inputCharacter + 1) + string.Empty;
                }
            }

            return value;
        }

        /// <summary> Addhes the specified input character. </summary>
        /// <param name="inputCharacter"> The input character. </param>
        /// <param name="sentence"> The sentence. </param>
        /// <param name="index"> The index. </param>
        /// <param name="text"> The text. </param>
        /// <returns> => نمايش متن . </returns>
        private static string Addhe(char inputCharacter, string sentence, int index, string text)
        {
            string value = inputCharacter.ToString();
            // Only the output built so far decides the code here. When it is blank in the IsBlank
            // sense, the code is lowered by two, so 128 + 123 = 251 becomes 249. Otherwise 251 is
            // kept.
            if (IsBlank(text))
            {
                value = (char)(inputCharacter - 2) + string.Empty;
            }
            else
            {
                value = inputCharacter + string.Empty;
            }

            return value;
        }

        /// <summary> Selects the from two shape. </summary>
        /// <param name="inputCharacter"> The input character. </param>
        /// <param name="text"> The text. </param>
        /// <returns> => نمايش متن . </returns>
        private static string SelectFromTwoShape(char inputCharacter, string text)
        {
            string value = inputCharacter.ToString();
            // When the output so far is blank, the code is lowered by one, so ب passes 147 and
            // gets 146. Otherwise the passed code is kept.
            if (IsBlank(text))
            {
                value = (char)(inputCharacter - 1) + string.Empty;
                // 'ó' is U+00F3, which is 243 = 128 + 115, the code WinToIran passes for ل. That
                // letter alone is lowered by two when blank, giving 241 instead of 242.
                if (inputCharacter == 'ó')
                {
                    value = (char)(inputCharacter - 2) + string.Empty;
                }
            }

            return value;
        }

        /// <summary> Selects the from four shape. </summary>
        /// <param name="inputCharacter"> The input character. </param>
        /// <param name="sentence"> The sentence. </param>
        /// <param name="index"> The index. </param>
        /// <param name="text"> The text. </param>
        /// <returns> => نمايش متن . </returns>
        private static string SelectFromFourShape(char inputCharacter, string sentence, int index, string text)
        {
            string value = inputCharacter.ToString();
            // Four codes come out of two tests: whether the output is blank, and whether the next
            // reversed character is in the shared list. For ع (228) these give 226, 225, 227 or
            // 228.
            if (IsBlank(text))
            {
                lock (_chasbanLiteralsLock)
                {
                    // The length check comes first, so a letter at the end of the reversed
                    // sentence is treated as having no listed neighbour instead of reading past
                    // the end.
                    if (sentence.Length > index + 1 && chasbanLiterals.Contains(sentence[index + 1]))
                    {
                        value = (char)(inputCharacter - 2) + string.Empty;
                    }
                    else
                    {
                        // Blank output and no listed neighbour gives the lowest of the four codes.
                        // For غ, 232 becomes 229.
                        value = (char)(inputCharacter - 3) + string.Empty;
                    }
                }
            }
            else
            {
                lock (_chasbanLiteralsLock)
                {
                    // With output that is not blank, a listed neighbour lowers the code by one.
                    // Without one, the base code is kept unchanged.
                    if (sentence.Length > index + 1 && chasbanLiterals.Contains(sentence[index + 1]))
                    {
                        value = (char)(inputCharacter - 1) + string.Empty;
                    }
                    else
                    {
                        value = inputCharacter + string.Empty;
                    }
                }
            }

            return value;
        }

        /// <summary> Selects the from three shape. </summary>
        /// <param name="inputCharacter"> The input character. </param>
        /// <param name="sentence"> The sentence. </param>
        /// <param name="index"> The index. </param>
        /// <param name="text"> The text. </param>
        /// <returns> => نمايش متن . </returns>
        private static string SelectFromThreeShape(char inputCharacter, string sentence, int index, string text)
        {
            string value = inputCharacter.ToString();
            // Three codes are possible. Blank output with a listed neighbour lowers by two, blank
            // without one lowers by one, and output that is not blank keeps the base. For ي or ی
            // (254) this gives 252, 253 or 254.
            if (IsBlank(text))
            {
                lock (_chasbanLiteralsLock)
                {
                    if (sentence.Length > index + 1 && chasbanLiterals.Contains(sentence[index + 1]))
                    {
                        value = (char)(inputCharacter - 2) + string.Empty;
                    }
                    else
                    {
                        value = (char)(inputCharacter - 1) + string.Empty;
                    }
                }
            }
            else
            {
                value = inputCharacter + string.Empty;
            }

            return value;
        }

        /// <summary> high low</summary>
        /// <param name="text">متن گزینشی</param>
        /// <param name="isMsg">پیام</param>
        public static string HighLow(this string text, bool isMsg = true)
        {
            var temp = string.Empty;
            // Empty input returns an empty string, and otherwise each input character adds exactly
            // two characters to the result.
            if (text == string.Empty)
            {
                return temp;
            }

            for (var i = 0; i < text.Length; i++)
            {
                var splitChar = text[i];
                if (!isMsg)
                {
                    // Only bits 4 to 7 of the character are kept, so any bits above the low byte
                    // are dropped.
                    char high = Convert.ToChar(splitChar & 0xF0);
                    // The nibble is shifted down and offset from '0'. Values 10 to 15 give ':' to
                    // '?' instead of hex letters, so 0x5B gives '5' then ';'.
                    high = Convert.ToChar((high / 16) + 48);
                    // Same offset for the low nibble. For 'A' (0x41) the pair is "41".
                    char low = Convert.ToChar((splitChar & 0x0f) + 48);
                    temp = temp + high + low;
                }
                else
                {
                    // Lowercase hex of the low byte. This always gives two digits, for example
                    // 0xAB gives "ab" and 0x09 gives "09".
                    temp += ((byte)(splitChar)).ToString("x2").Substring(0, 2);
                }
            }

            return temp;
        }

        /// <summary> Wins to iran.</summary>
        /// <param name="sentence"> The sentence. </param>
        /// <returns> => نمايش متن . </returns>
        public static string WinToIran(this string sentence)
        {
            // Initialize has to run before the loop, because the shape helpers read the shared
            // list and do not fill it themselves.
            Initialize();

            int i = 0;
            char temp;

            string text = string.Empty;
            // Every later step works on the reversed string. The previous character of the output
            // is the next character in the original text, and sentence[i + 1] is the one before
            // it.
            sentence = ReverseString(sentence);

            ////در صورت که زبان مورد نظر فارسی باشد
            ////به جای تک تک حروف فارسی کدهای مربوطه در این دستگاه انجام گرفته است  
            for (; i < sentence.Length; i++)
            {
                temp = sentence[i];
                switch (temp)
                {
                    // ؤ gets no case body, so it is dropped and nothing is appended for it.
                    case 'ؤ':
                        {
                            break;
                        }

                    case '0':
                        {
                            // Digits map to 128 to 137. IsBlank treats this range like a space, so
                            // a letter next to a number takes its separate form.
                            text += (char)(128 + 0);
                            break;
                        }

                    case '1':
                        {
                            text += (char)(128 + 1);
                            break;
                        }

                    case '2':
                        {
                            text += (char)(128 + 2);
                            break;
                        }

                    case '3':
                        {
                            text += (char)(128 + 3);
                            break;
                        }

                    case '4':
                        {
                            text += (char)(128 + 4);
                            break;
                        }

                    case '5':
                        {
                            text += (char)(128 + 5);
                            break;
                        }

                    case '6':
                        {
                            text += (char)(128 + 6);
                            break;
                        }

                    case '7':
                        {
                            text += (char)(128 + 7);
                            break;
                        }

                    case '8':
                        {
                            text += (char)(128 + 8);
                            break;
                        }

                    case '9':
                        {
                            text += (char)(128 + 9);
                            break;
                        }

                    // Characters with a fixed code are appended as they are, with no look at their
                    // neighbours.
                    case 'آ':
                        {
                            text += (char)(128 + 13);
                            break;
                        }

                    case 'ئ':
                        {
                            text += (char)(128 + 14);
                            break;
                        }

                    case 'ء':
                        {
                            text += (char)(128 + 15);
                            break;
                        }

                    case 'ا':
                        {
                            // Alef's code depends on the character after it in the reversed
                            // sentence, not on the output built so far.
                            text += AddAlef((char)(128 + 16), sentence, i);
                            break;
                        }

                    case 'ب':
                        {
                            // The helpers get the output built so far, so the appends must stay in
                            // this order. Each choice depends on the last code added.
                            text += SelectFromTwoShape((char)(128 + 19), text);
                            break;
                        }

                    case 'پ':
                        {
                            text += SelectFromTwoShape((char)(128 + 21), text);
                            break;
                        }

                    case 'ت':
                        {
                            text += SelectFromTwoShape((char)(128 + 23), text);
                            break;
                        }

                    case 'ث':
                        {
                            text += SelectFromTwoShape((char)(128 + 25), text);
                            break;
                        }

                    case 'ج':
                        {
                            text += SelectFromTwoShape((char)(128 + 27), text);
                            break;
                        }

                    case 'چ':
                        {
                            text += SelectFromTwoShape((char)(128 + 29), text);
                            break;
                        }

                    case 'ح':
                        {
                            text += SelectFromTwoShape((char)(128 + 31), text);
                            break;
                        }

                    case 'خ':
                        {
                            text += SelectFromTwoShape((char)(128 + 33), text);
                            break;
                        }

                    // This group of letters, from د to ژ, always gets one fixed code. That code is
                    // never 128 to 137 and never a space, so a letter appended after one of them
                    // is not treated as blank.
                    case 'د':
                        {
                            text += (char)(128 + 34);
                            break;
                        }

                    case 'ذ':
                        {
                            text += (char)(128 + 35);
                            break;
                        }

                    case 'ر':
                        {
                            text += (char)(128 + 36);
                            break;
                        }

                    case 'ز':
                        {
                            text += (char)(128 + 37);
                            break;
                        }

                    case 'ژ':
                        {
                            text += (char)(128 + 38);
                            break;
                        }

                    case 'س':
                        {
                            text += SelectFromTwoShape((char)(128 + 40), text);
                            break;
                        }

                    case 'ش':
                        {
                            text += SelectFromTwoShape((char)(128 + 42), text);
                            break;
                        }

                    case 'ص':
                        {
                            text += SelectFromTwoShape((char)(128 + 44), text);
                            break;
                        }

                    case 'ض':
                        {
                            text += SelectFromTwoShape((char)(128 + 46), text);
                            break;
                        }

                    case 'ط':
                        {
                            text += (char)(128 + 47);
                            break;
                        }

                    case 'ظ':
                        {
                            text += (char)(128 + 96);
                            break;
                        }

                    case 'ع':
                        {
                            // ع and غ need both the output so far and the reversed sentence with
                            // the index, because their code depends on characters on both sides.
                            text += SelectFromFourShape((char)(128 + 100), sentence, i, text);
                            break;
                        }

                    case 'غ':
                        {
                            text += SelectFromFourShape((char)(128 + 104), sentence, i, text);
                            break;
                        }

                    case 'ف':
                        {
                            text += SelectFromTwoShape((char)(128 + 106), text);
                            break;
                        }

                    case 'ق':
                        {
                            text += SelectFromTwoShape((char)(128 + 108), text);
                            break;
                        }

                    case 'ك':
                        {
                            text += SelectFromTwoShape((char)(128 + 110), text);
                            break;
                        }

                    // Both forms of kaf share the base code 128 + 110, so they come out the same.
                    case 'ک':
                        {
                            text += SelectFromTwoShape((char)(128 + 110), text);
                            break;
                        }

                    case 'گ':
                        {
                            text += SelectFromTwoShape((char)(128 + 112), text);
                            break;
                        }

                    case 'ل':
                        {
                            text += SelectFromTwoShape((char)(128 + 115), text);
                            break;
                        }

                    case 'م':
                        {
                            text += SelectFromTwoShape((char)(128 + 117), text);
                            break;
                        }

                    case 'ن':
                        {
                            text += SelectFromTwoShape((char)(128 + 119), text);
                            break;
                        }

                    case 'و':
                        {
                            text += (char)(128 + 120);
                            break;
                        }

                    case 'ه':
                        {
                            // The sentence and index are passed, but only the output built so far
                            // affects the code Addhe returns.
                            text += Addhe((char)(128 + 123), sentence, i, text);
                            break;
                        }

                    case 'ي':
                        {
                            // ي and ی share base code 254, so both yeh forms produce the same
                            // output.
                            text += SelectFromThreeShape((char)(128 + 126), sentence, i, text);
                            break;
                        }

                    case 'ی':
                        {
                            text += SelectFromThreeShape((char)(128 + 126), sentence, i, text);
                            break;
                        }

                    default:
                        {
                            // Any character without a case, such as Latin letters, spaces or
                            // punctuation, is copied through unchanged.
                            text += sentence[i].ToString();
                            break;
                        }
                }
            }

            // Every mapped code is at most 254, while 'Ƃ' is U+0182, so this replacement only
            // changes 'Ƃ' characters copied through the default branch. It turns them into 'î'
            // (238 = 128 + 110, the kaf code).
            text = text.Replace('Ƃ', 'î');

            return text;
        }

        /// <summary> پست کردن پیام</summary>
        /// <param name="message">متن مورد نظر</param>
        public static string ReadyMessage(string message)
        {
            // Longer input is cut to its first 16 characters, so for example a 20-character
            // message loses its last 4.
            if (message.Length > 16)
            {
                message = message.Substring(0, 16);
            }

            // Shorter input is padded with spaces on the right, so the result always has exactly
            // 16 characters, and empty input gives 16 spaces.
            while (message.Length < 16)
            {
                message += " ";
            }

            return message;
        }
    }
}
