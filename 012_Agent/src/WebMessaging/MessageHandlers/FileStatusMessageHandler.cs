/*
 * Answers a request for the status of a list of file paths. For each path it reports whether the
 * file exists, whether the deceptor detector flags it, and whether it is on the blocked or allowed
 * process lists.
 */
using Agent.Messaging.MessageHandlers;
using Agent.WebMessaging.Messages;
using LanraVik.One.MessageLib.Messaging;
using System.IO;


namespace Agent.WebMessaging.MessageHandlers;

internal class FileStatusMessageHandler : ElsavexAgentMessageHandler
{
    static FileStatusMessageHandler()
    {
        AddFactory<FileStatusMessageHandler>();
    }
    protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
    {
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_FILE_STATUS_GET, OnGetFileStatus);
    }
    MessageCallbackResult OnGetFileStatus(WSMessage message, object? arg2)
    {
        WSMessage? response = null;

        try
        {
            LogMessageReceived(message);

            var payload = message.GetPayload<GetFileStatusPayload>();
            // Either a null payload or a null path list gets the no-payload response; an empty
            // list yields a FileStatusMessage with no entries.
            if (payload?.FilePathNames == null)
            {
                response = WSMessageHandler.GetNoPayloadFoundMessageResponse(message);
            }
            else
            {
                var status = new List<FileStatus>();
                // One status is produced per input path, in input order; duplicate paths produce
                // duplicate entries.
                foreach(var filePath in payload.FilePathNames)
                {
                    status.Add(GetFileStatusMessage(filePath));
                }

                response = new FileStatusMessage(status);
            }
        }
        catch (Exception e)
        {
            response = WSMessageHandler.GetExceptionErrorMessageResponse(message, e);
        }

        return WSMessageHandler.Continue(response);
    }

    FileStatus GetFileStatusMessage(string fqp)
    {
        try
        {
            return new FileStatus()
            {
                FoundOnDisc = File.Exists(fqp),
                FilePathName = fqp,
                IsDeceptor = DeceptorDetector.IsDeceptor(fqp),
                IsDriverBlacklisted = BlockedProcesses.IsBlockedProcess(fqp),
                IsDriverWhitelisted = BlockedProcesses.IsAllowedProcess(fqp)
            };
        }
        catch (Exception e)
        {
            LogException($"FileStatusMessageHandler::GetFileStatusMessage('{fqp}')", e);
            return new FileStatus()
            {
                FilePathName = fqp,
                Error = e.Message,
            };
        }
    }
}
