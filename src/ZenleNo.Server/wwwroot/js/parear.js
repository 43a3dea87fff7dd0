// Pairing page: copy the address or key, regenerate the key.
(() => {
    const V = window.__VALVAFEN;
    document.addEventListener('click', async e => {
        const alvo = e.target.closest('[data-copy]');
        if (!alvo) return;
        try {
            await navigator.clipboard.writeText(alvo.dataset.copy);
            alvo.classList.add('copied');
            alvo.title = V.t('Copiado');
            setTimeout(() => alvo.classList.remove('copied'), 1500);
        } catch {
            getSelection().selectAllChildren(alvo);
        }
    });
    document.getElementById('regenerate').addEventListener('click', async () => {
        if (!confirm(V.t('Parear_ConfirmarGerar'))) return;
        try {
            await V.api('/app/pairing/regenerate', { method: 'POST' });
            location.reload();
        } catch (erro) {
            alert(erro.message);
        }
    });
})();
