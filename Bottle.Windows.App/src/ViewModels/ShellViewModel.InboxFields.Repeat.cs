// Repeats the _inbox* fields of ShellViewModel.cs (the ones built); kept out of the build.
    private string _inboxStatus = "Bottle Inbox waits for an authorized product session.";
    private string _inboxDisclosurePlainText = "Select an authorized email to reveal its protected content.";
    private string _inboxDisclosureHtml = "<p>Protected email HTML is hidden until disclosure is requested.</p>";
    int _inboxLoadGeneration;
    int _inboxSearchLoadGeneration;
