/*
 * Chooses the customer name for the session log. A lab machine gets "Laboratorio - " plus its
 * computer name without a prompt. Otherwise the prompt is shown the client's name, or the previous
 * name when that is blank. Its trimmed answer is returned only if it has 1 to 150 characters and
 * no control characters; any other answer gives null.
 */
using System;
using System.Linq;
using DalsaRio.Protocol;

namespace DalsaRio.Desktop
{
    internal static class AssistanceRequestDetails
    {
        public static string SuggestedName(OnlineClient client,string previousName)
        {
            return string.IsNullOrWhiteSpace(client==null?null:client.ClientName)
                ?previousName:client.ClientName;
        }

        public static string Confirm(OnlineClient client,string previousName,
            Func<string,string> prompt)
        {
            if(client!=null&&client.Laboratory)
                return "Laboratorio - "+client.ComputerName;
            string value=prompt(SuggestedName(client,previousName));
            if(value==null)return null;
            value=value.Trim();
            bool valid=value.Length>0&&value.Length<=150&&
                !value.Any(char.IsControl);
            return valid?value:null;
        }
    }
}
