/*
 * Pairs a block list description with an error message. The parameterless constructor leaves both
 * null.
 */
namespace Torvabex.DNS.Service.SDK.Model
{
    public class BlockListErrorInfo
    {
        public BlockListErrorInfo()
        {

        }

        public BlockListErrorInfo(BlockListInfo blockList, string message)
        {
            BlockListInfo = blockList;
            Message = message;
        }

        public BlockListInfo BlockListInfo { get; set; }

        public string Message { get; set; }
    }
}
