namespace NetBase {
    /// <summary>
    /// The type written before every message. MessageComposer writes no body for values of zero
    /// or less, so the requests that carry nothing take those values.
    /// </summary>
    public enum MessageType : short {
        // Sent without a body
        ConstructPing = 0,
        ServerBasicInfoRequest = -1,
        ServerConstructInfoRequest = -2,

        // Player <-> master server
        ConnectionDeclined = 1,
        ServerBasicInfoReply,
        ServerConstructInfoReply,
        ServerConstructInfoChunkRequest,
        ServerConstructInfoChunkReply,
        PlayerLoginRequest,
        ResourceChallenge,
        ServerResourceRequirementsReply,
        ServerResourcesDownloadRequired,
        ServerResourcesRequest,
        ServerResourcePack,
        ServerResourcesConfirmed,
        WebResourcesAcquired,
        PlayerLoginAuthorised,
        PlayerCreateNewConstructRequest,
        ServerAcceptNewConstructReply,
        ServerRejectNewConstructReply,

        // Construct <-> master server
        ConstructLoginRequest,
        LogToMasterServer,
        HasShutDown,
        ConnectedPlayersUpdate,
        ConstructMaxPlayersUpdate,
        PublicListingUpdate,
        PlayerLoginExpected,
        PlayerLoginExpectedConfirmed
    }
}
