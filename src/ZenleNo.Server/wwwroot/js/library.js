// Library page: upload with progress, the song list that refreshes while work runs, delete, runtime status.
(() => {
    const V = window.__VALVAFEN;
    const form = document.getElementById('upload-form');
    const status = document.getElementById('upload-status');
    const barra = document.getElementById('upload-progress');
    const lista = document.getElementById('song-list');
    const arquivo = document.getElementById('file-input');

    arquivo.addEventListener('change', () => {
        const escolhido = arquivo.files[0];
        if (escolhido) document.getElementById('file-label').textContent = escolhido.name;
        if (escolhido && !form.elements.titulo.value) form.elements.titulo.value = escolhido.name.replace(/\.[^.]+$/, '');
    });

    form.addEventListener('submit', e => {
        e.preventDefault();
        const escolhido = arquivo.files[0];
        if (!escolhido) return;
        if (escolhido.size > Number(form.dataset.maxBytes)) {
            status.textContent = V.erro('FILE_TOO_LARGE');
            return;
        }
        const dados = new FormData(form);
        dados.append('origem', 'front');
        const xhr = new XMLHttpRequest();
        xhr.open('POST', '/separate');
        barra.hidden = false;
        xhr.upload.onprogress = ev => {
            const pct = ev.total ? Math.round(ev.loaded * 100 / ev.total) : 0;
            barra.firstElementChild.style.width = pct + '%';
            status.textContent = V.t('Enviando', pct);
        };
        xhr.onload = () => {
            barra.hidden = true;
            if (xhr.status === 202) {
                status.textContent = V.t('Enviada');
                form.reset();
                atualizarLista();
            } else {
                let codigo;
                try { codigo = JSON.parse(xhr.responseText).error.code; } catch { codigo = 'INTERNAL_ERROR'; }
                status.textContent = V.erro(codigo);
            }
        };
        xhr.onerror = () => {
            barra.hidden = true;
            status.textContent = V.erro('NETWORK');
        };
        xhr.send(dados);
    });

    let espera;
    const ativa = () => lista.querySelector('.song-list')?.dataset.active === 'true';
    async function atualizarLista() {
        clearTimeout(espera);
        try {
            const resposta = await fetch('/?handler=List');
            if (resposta.ok) lista.innerHTML = await resposta.text();
        } catch { /* tenta de novo no próximo ciclo */ }
        if (ativa()) espera = setTimeout(atualizarLista, 2000);
    }
    if (ativa()) espera = setTimeout(atualizarLista, 2000);

    lista.addEventListener('click', async e => {
        const botao = e.target.closest('[data-delete]');
        if (!botao || !confirm(V.t('ConfirmarExcluir', botao.dataset.title))) return;
        try {
            await V.api('/jobs/' + botao.dataset.delete, { method: 'DELETE' });
            atualizarLista();
        } catch (erro) {
            alert(erro.message);
        }
    });

    const banner = document.getElementById('runtime-banner');
    const texto = document.getElementById('runtime-text');
    const progresso = document.getElementById('runtime-progress');
    const baixar = document.getElementById('runtime-download');
    const rotulos = {
        not_installed: V.t('Runtime_NaoInstalado'), downloading: V.t('Runtime_Baixando'),
        extracting: V.t('Runtime_Extraindo'), runtime_missing: V.t('Runtime_Faltando'), error: V.t('Runtime_Erro'),
    };
    const mostrar = r => {
        banner.hidden = r.state === 'ready';
        texto.textContent = r.message || rotulos[r.state] || '';
        progresso.hidden = r.percent == null;
        progresso.firstElementChild.style.width = (r.percent ?? 0) + '%';
        baixar.hidden = !r.can_download;
    };
    let anterior = V.runtime.state;
    async function lerRuntime() {
        try {
            const r = await V.api('/app/runtime');
            mostrar(r);
            // Ready now: reload so the upload form is enabled.
            if (r.state === 'ready' && anterior !== 'ready') location.reload();
            anterior = r.state;
        } catch { /* mantém o último estado */ }
        if (anterior !== 'ready') setTimeout(lerRuntime, 2000);
    }
    baixar.addEventListener('click', () => V.api('/app/runtime/download', { method: 'POST' }).then(mostrar)
        .catch(e => { texto.textContent = e.message; }));
    mostrar(V.runtime);
    if (anterior !== 'ready') setTimeout(lerRuntime, 2000);
})();
