namespace PriteTro;

public sealed partial class DiskSync
{
    private sealed partial class Run
    {
        /// <summary>
        /// Runs one item's work and sorts what it throws: the network, a finished session and a cancel
        /// stop the pass; a full disk blocks it; a file changed meanwhile only waits; anything else is
        /// this item's own failure and puts it on backoff. Success forgets earlier failures. An item
        /// still on backoff is not run and counts as failed.
        /// </summary>
        private async Task Guard(string key, string path, Func<Task> work)
        {
            if (Waits(key))
            {
                failed++;

                return;
            }

            try
            {
                await work();

                if (state.Backoff.Remove(key))
                    Save();
            }
            catch (Exception e) when (e is OperationCanceledException or ApiException { Status: 401 } || IsNetwork(e))
            {
                throw;
            }
            catch (Exception e) when (IsDiskFull(e))
            {
                Block(PassState.DiskFull, s.now().AddMinutes(10));

                waiting++;
            }
            catch (ChangedMeanwhile)
            {
                waiting++;
            }
            catch (Exception e)
            {
                Log.Info($"Не удалось ({e.GetType().Name}): {path}");

                Fail(key);
            }
        }

        /// <summary>
        /// Sends one queued file: an upload the cloud already started is resumed, else started with the
        /// upload's own key; content the cloud already holds is taken without sending it.
        /// </summary>
        private async Task Send(SyncState.Upload u)
        {
            // Changed since it was queued: what the cloud got so far is of other bytes. The file is
            // queued afresh by the next pass.
            if (Look(u.Path) is not { } l || l.Size != u.Size || l.Mtime != u.Mtime)
            {
                state.Uploads.Remove(u);

                Save();

                waiting++;

                return;
            }

            try
            {
                // null: the cloud no longer knows the upload, so it starts again.
                var a = u.Id is { } id ? await s.api.UploadStatus(id, ct) : null;

                if (a is null)
                {
                    // The key of an upload the cloud dropped would not begin a new one.
                    if (u.Id is not null)
                        u.Key = Guid.NewGuid().ToString();

                    a = await s.api.StartUpload(u.Key, u.Name, u.Size, u.Sha, Mime(u.Name), u.Folder, u.Target, ct);

                    // Saved at once, so a stop from here on resumes this upload.
                    u.Id = a.Id;

                    Save();
                }

                if (a.State == "quota_exceeded")
                    throw new ApiException(507, a.State);

                if (a.State != "deduplicated")
                {
                    if (a.NodeId is null && a.State != "checking")
                        await SendParts(u, a);

                    a = await s.api.UploadStatus(u.Id!.Value, ct) ?? throw new InvalidDataException("the upload is gone");
                }

                // Still being checked by the cloud: it stays queued and is looked at again soon.
                if (a.NodeId is null)
                {
                    checking++;

                    return;
                }

                await Finish(u, a);
            }
            catch (ApiException e) when (e.Status == 507 || e.Code == "quota_exceeded")
            {
                // Held until the CloudFull pass tries again, in the same 10 minutes.
                cloudFull = true;
                state.Backoff["full:" + u.Path] = new(0, s.now().AddMinutes(10));

                Save();
            }
        }
    }
}
