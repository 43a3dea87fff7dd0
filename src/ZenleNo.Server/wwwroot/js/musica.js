// Song page: status until done, the stems mixer, saving the state, chord sheet submission and its status.
(() => {
    const V = window.__VALVAFEN;
    const song = document.getElementById('song');
    if (!song) return;
    const id = song.dataset.id;

    if (song.dataset.status !== 'done') {
        const acompanhar = async () => {
            try {
                const job = await V.api(`/separate/${id}`);
                if (job.status === 'done' || job.status === 'failed') return location.reload();
                document.getElementById('job-progress').style.width = job.progress + '%';
            } catch { /* tenta de novo */ }
            setTimeout(acompanhar, 2000);
        };
        if (song.dataset.status !== 'failed') setTimeout(acompanhar, 2000);
        return;
    }

    const stems = [...document.querySelectorAll('.stem')];
    const audios = stems.map(s => s.querySelector('audio'));
    for (const stem of stems) {
        const mix = V.songState.mix.stems[stem.dataset.stem] ?? { volume: 1, muted: false };
        const audio = stem.querySelector('audio');
        const volume = stem.querySelector('[data-volume]');
        const mudo = stem.querySelector('[data-mute]');
        volume.value = mix.volume;
        mudo.checked = mix.muted;
        const aplicar = () => {
            audio.volume = Number(volume.value);
            audio.muted = mudo.checked;
        };
        volume.addEventListener('input', aplicar);
        mudo.addEventListener('change', aplicar);
        aplicar();
    }
    const play = document.getElementById('play');
    play.addEventListener('click', () => {
        if (!audios[0].paused) {
            audios.forEach(a => a.pause());
            play.textContent = V.t('Tocar');
            return;
        }
        const inicio = audios[0].currentTime;
        audios.forEach(a => { a.currentTime = inicio; a.play(); });
        play.textContent = V.t('Pausar');
    });
    audios[0]?.addEventListener('ended', () => { play.textContent = V.t('Tocar'); });

    const json = body => ({ headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) });
    const estado = document.getElementById('state-form');
    const estadoStatus = document.getElementById('state-status');
    estado.addEventListener('submit', async e => {
        e.preventDefault();
        const f = estado.elements;
        const mix = {
            stems: Object.fromEntries(stems.map(s => [s.dataset.stem, {
                volume: Number(s.querySelector('[data-volume]').value), muted: s.querySelector('[data-mute]').checked,
            }])),
            lyrics_offset_ms: Number(f.lyrics_offset_ms.value || 0),
            tom_manual: f.tom_manual.value || null,
            genero_tag: f.genero_tag.value || null,
            bpm: f.bpm.value ? Number(f.bpm.value) : null,
        };
        estadoStatus.textContent = V.t('Salvando');
        try {
            await V.api(`/separate/${id}/state`, { method: 'PUT', ...json({ titulo: f.titulo.value, artista: f.artista.value, mix }) });
            estadoStatus.textContent = V.t('Salvo');
        } catch (erro) {
            estadoStatus.textContent = erro.message;
        }
    });

    const cifra = document.getElementById('cifra-form');
    const cifraStatus = document.getElementById('cifra-status');
    const acompanharCifra = async cifraId => {
        try {
            const c = await V.api(`/separate/${id}/cifra/${cifraId}`);
            if (c.status === 'done' || c.status === 'failed') return location.reload();
            cifraStatus.textContent = V.t(c.status === 'aligning' ? 'Status_Sincronizando' : 'Status_NaFila')
                + (c.progress ? ` · ${c.progress}%` : '');
        } catch { /* tenta de novo */ }
        setTimeout(() => acompanharCifra(cifraId), 2000);
    };
    cifra.addEventListener('submit', async e => {
        e.preventDefault();
        try {
            const criada = await V.api(`/separate/${id}/cifra`, { method: 'POST', ...json({ content: cifra.elements.content.value }) });
            cifraStatus.textContent = V.t('Status_NaFila');
            acompanharCifra(criada.cifra_job_id);
        } catch (erro) {
            cifraStatus.textContent = erro.message;
        }
    });
    if (song.dataset.activeCifra) acompanharCifra(song.dataset.activeCifra);
})();
