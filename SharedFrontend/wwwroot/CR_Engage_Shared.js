// The browser side of SharedFrontend: permissions, scrolling, and the session recording.
window.CR_Engage_Shared = {
    // With subscribe, later changes are reported to the reference's OnPermissionStatusReceived.
    getPermissionStatus: async (name, reference, subscribe) => {
        const status = await navigator.permissions.query({ name });
        if (subscribe)
            status.onchange = () => reference.invokeMethodAsync('OnPermissionStatusReceived', name, status.state);
        return status.state;
    },

    scrollElementIntoView: (selector, smooth) =>
        document.querySelector(selector)?.scrollIntoView({ behavior: smooth ? 'smooth' : 'auto', block: 'nearest' }),

    // Records what the participant does on the page (clicks, keys pressed, scrolling; never the
    // text typed), tagged with the current prompt, and sends it to the hub in batches.
    session: (() => {
        const kinds = ['click', 'keydown', 'scroll'];
        let connection = null, sessionId = null, promptId = null, events = [], timer = null;

        const describe = element => !element?.tagName ? 'document'
            : element.tagName.toLowerCase() + (element.id ? '#' + element.id : '')
              + (typeof element.className === 'string' && element.className.trim() ? '.' + element.className.trim().split(/\s+/).join('.') : '');
        const record = e => events.push({ time: new Date().toISOString(), kind: e.type, target: describe(e.target), promptId });
        const flush = async () => {
            if (!events.length) return;
            const batch = events;
            events = [];
            await connection.invoke('RecordSessionEvents', sessionId, promptId, batch);
        };

        return {
            initialize: async options => {
                if (!options.shouldRecordSession) return;
                sessionId = options.sessionId;
                connection = new signalR.HubConnectionBuilder()
                    .withUrl(options.hubUrl, { skipNegotiation: true, transport: signalR.HttpTransportType.WebSockets })
                    .build();
                await connection.start();
                kinds.forEach(kind => document.addEventListener(kind, record, true));
                timer = setInterval(flush, 2000);
            },
            // A batch holds the events of one prompt.
            updateSession: async options => {
                if (connection) await flush();
                promptId = options.promptId;
            },
            dispose: async () => {
                if (!connection) return;
                kinds.forEach(kind => document.removeEventListener(kind, record, true));
                clearInterval(timer);
                await flush();
                await connection.stop();
                connection = null;
            }
        };
    })()
};
