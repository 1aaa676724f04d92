/*
 * Polls a word-explanation pre-cache endpoint forever, once every 30 seconds. The task's parameter
 * is used as the query string, or a default query when the parameter is empty. Each non-empty
 * response is printed as indented JSON between two timestamps. Any exception prints only its
 * message, and the loop continues.
 */
using Newtonsoft.Json.Linq;

namespace consoletasks
{
    class PreCacheWordExplanationsTask : ITask
    {
        public async Task RunAsync(string parameter)
        {
            while (true)
            {
                try
                {
                    // The default asks for French explanations in Chinese, with up to 20000 words
                    // per book and 5 cached items.
                    var param = "learningLanguage=fr&targetLanguage=zh&maxWordsPerBook=20000&maxCacheCount=5&delayMs=0&llm=Claude";
                    var url = $"https://wordhub.example/api/System/PreCacheWordExplanations?{parameter.IfEmptyUse(param)}";
                    Console.WriteLine(url);
                    var content = await url.GetUrlStringAsync(null, "<API_TOKEN>");
                    if (content.IsNotEmptyItems())
                    {
                        Console.WriteLine($"==================================================================================================");
                        Console.WriteLine(DateTime.Now);
                        // The body is parsed as a JObject, so a response that is not a JSON object
                        // throws and ends up in the catch block.
                        Console.WriteLine(content.FromJSONObject<JObject>().ToJSONString(true, true));
                        Console.WriteLine(DateTime.Now);
                        Console.WriteLine($"==================================================================================================");

                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

                // The delay follows the catch, so a failed call waits as long as a good one.
                await Task.Delay(TimeSpan.FromSeconds(30));
            }
        }
    }
}
