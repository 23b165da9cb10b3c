// Stand-in tracker script served by stubs/TelnedexApi: posts one page view to the host's collect
// endpoint; window._dtc holds the config the package prepends.
(function () {
    fetch("/pppppppppppppppppppppp", {
        method: "POST",
        headers: { "Content-Type": "text/plain" },
        keepalive: true,
        body: JSON.stringify({
            event: "page_view",
            utcDate: new Date().toISOString()
        })
    });
})();
