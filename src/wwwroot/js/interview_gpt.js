// Speech for the interview: asking for the microphone, reading a message aloud (the backend's audio
// or the browser's own voice), listening to the answer (a 16 kHz mono WAV recording for the
// backend, or the browser's own recognition), and pausing whichever is running.
window.interview_gpt = (() => {
    let audio = null, recognition = null, transcript = '', recorder = null, paused = false;

    // 16-bit PCM WAV of the recorded samples.
    const toWav = (chunks, rate) => {
        const samples = chunks.reduce((n, c) => n + c.length, 0);
        const view = new DataView(new ArrayBuffer(44 + samples * 2));
        const text = (offset, s) => [...s].forEach((ch, i) => view.setUint8(offset + i, ch.charCodeAt(0)));
        text(0, 'RIFF'); view.setUint32(4, 36 + samples * 2, true); text(8, 'WAVEfmt ');
        view.setUint32(16, 16, true); view.setUint16(20, 1, true); view.setUint16(22, 1, true);
        view.setUint32(24, rate, true); view.setUint32(28, rate * 2, true); view.setUint16(32, 2, true);
        view.setUint16(34, 16, true); text(36, 'data'); view.setUint32(40, samples * 2, true);
        let offset = 44;
        for (const chunk of chunks)
            for (const s of chunk) { view.setInt16(offset, Math.max(-1, Math.min(1, s)) * 0x7fff, true); offset += 2; }
        return new Uint8Array(view.buffer);
    };

    return {
        requestAudioPermission: async () =>
            (await navigator.mediaDevices.getUserMedia({ audio: true })).getTracks().forEach(t => t.stop()),

        // Each resolves once the reading has ended.
        play: bytes => new Promise(resolve => {
            audio = new Audio(URL.createObjectURL(new Blob([bytes], { type: 'audio/wav' })));
            audio.onended = audio.onerror = () => { audio = null; resolve(); };
            audio.play().catch(resolve);
        }),
        speak: text => new Promise(resolve => {
            const utterance = new SpeechSynthesisUtterance(text);
            utterance.onend = utterance.onerror = resolve;
            speechSynthesis.speak(utterance);
        }),

        startRecognition: () => {
            transcript = '';
            recognition = new (window.SpeechRecognition || window.webkitSpeechRecognition)();
            recognition.continuous = true;
            recognition.onresult = e => {
                for (let i = e.resultIndex; i < e.results.length; i++)
                    if (e.results[i].isFinal) transcript += e.results[i][0].transcript + ' ';
            };
            recognition.onerror = e => { if (e.error !== 'no-speech') recognition.error = e.error; };
            // Recognition ends by itself after a silence: it goes on listening unless paused or failed.
            recognition.onend = () => { if (!paused && !recognition.error) recognition.start(); };
            recognition.start();
        },
        stopRecognition: () => new Promise((resolve, reject) => {
            const stopped = recognition;
            recognition = null;
            if (stopped.error) return reject(new Error('Speech recognition failed: ' + stopped.error));
            stopped.onend = () => resolve(transcript.trim());
            stopped.stop();
        }),

        startRecording: async () => {
            const stream = await navigator.mediaDevices.getUserMedia({ audio: true });
            const context = new AudioContext({ sampleRate: 16000 });
            const processor = context.createScriptProcessor(4096, 1, 1);
            const chunks = [];
            processor.onaudioprocess = e => chunks.push(new Float32Array(e.inputBuffer.getChannelData(0)));
            context.createMediaStreamSource(stream).connect(processor);
            processor.connect(context.destination);
            recorder = { stream, context, chunks };
        },
        stopRecording: async () => {
            const { stream, context, chunks } = recorder;
            recorder = null;
            stream.getTracks().forEach(t => t.stop());
            await context.close();
            return toWav(chunks, 16000);
        },

        pause: () => {
            paused = true;
            audio?.pause();
            window.speechSynthesis?.pause();
            recognition?.stop();
            recorder?.context.suspend();
        },
        resume: () => {
            paused = false;
            audio?.play();
            window.speechSynthesis?.resume();
            recognition?.start();
            recorder?.context.resume();
        }
    };
})();
