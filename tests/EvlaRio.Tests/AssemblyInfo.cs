// The job tests share one Outlook, one settings folder and one window thread, as a user's PC does.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
